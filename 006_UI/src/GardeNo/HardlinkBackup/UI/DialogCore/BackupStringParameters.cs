/*
 * Adds three computed variables to a StringParameters set: BADIR yields the root of the stored
 * BADIR path, BASTART the time elapsed since the stored start stamp, and BACUR the time left.
 */
using System;

using GardeNo.Utilities;
using GardeNo.UI.Utilities;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    public static class BackupStringParameters
    {
        public static void AddBackUpVariableResolver(this StringParameters p)
        {
            p.AddVariableResolver(@"BADIR", (string curName, StringParameters prms) => PathUtilities.GetRootPath(prms[@"BADIR"]));
            p.AddVariableResolver(@"BASTART", (string curName, StringParameters prms) => { var timeStamp = prms[@"BASTART"]; return (null != timeStamp ? DateTime.Now.Subtract(DateTime.Parse(timeStamp, System.Globalization.CultureInfo.InvariantCulture)).ToNiceString(true) : null); });
            // BAPT minus elapsed time; e.g. BAPT 01:00:00 with a start 20 minutes ago gives 40
            // minutes. Null if either stored value is absent.
            p.AddVariableResolver(@"BACUR", (string curName, StringParameters prms) => { var timeStamp = prms[@"BASTART"]; var duration = prms[@"BAPT"]; return ((null != timeStamp) && (null != duration) ? TimeSpan.Parse(duration).Subtract(DateTime.Now.Subtract(DateTime.Parse(timeStamp, System.Globalization.CultureInfo.InvariantCulture))).ToNiceString(true) : null); }); 
        }
    }
}
