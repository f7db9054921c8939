/*
 * Provides two orderings of backup definition models, each also usable through the non-generic
 * IComparer by casting both arguments. One defers to the model's own CompareTo, while the other
 * sorts by next execution time and breaks ties by the definition's file name.
 */
using System.Collections;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.UI.DialogCore;

public sealed class BackupDefinitionNameComparer : IComparer<BackupDefinitionModel>, IComparer {
	public int Compare(BackupDefinitionModel x, BackupDefinitionModel y) {
		return x.CompareTo(y);
	}

	public int Compare(object x, object y) {
		return Compare((BackupDefinitionModel) x, (BackupDefinitionModel) y);
	}
}

public sealed class NextExecutionComparer : IComparer<BackupDefinitionModel>, IComparer {
	public int Compare(BackupDefinitionModel x, BackupDefinitionModel y) {
		var timeX = x.NextExecutionTime;
		var timeY = y.NextExecutionTime;

		// An unset time becomes MaxValue so that unscheduled definitions sort after every
		// scheduled one, and two unscheduled definitions tie and fall back to the file name.
		if (timeX.Equals(default)) timeX = System.DateTime.MaxValue;
		if (timeY.Equals(default)) timeY = System.DateTime.MaxValue;

		var result = timeX.CompareTo(timeY);
		if (result == 0) {
			result = x.BackupDefinition.FileName.CompareTo(y.BackupDefinition.FileName);
		}

		return result;
	}

	public int Compare(object x, object y) {
		return Compare((BackupDefinitionModel) x, (BackupDefinitionModel) y);
	}
}
