/*
 * Adds to IWorker an unsigned 64-bit Index that this interface exposes for reading only.
 */
namespace GardeNo.Worker
{
    public interface IIteratingWorker : IWorker
    {
        ulong Index { get; }
    }
}
