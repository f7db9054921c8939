/*
 * Parallel worker whose only addition is a public Add that forwards to the base Add with an
 * optional role.
 */
using System;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker
{
	public class ParallelWorker<T> : AbstractParallelWorker<T> where T : class, IWorker
	{
		public ParallelWorker(String name = null) : base(name)
		{
		}

		public new T Add(T worker, String role = null)
		{
			return base.Add(worker, role);
		}
	}
}
