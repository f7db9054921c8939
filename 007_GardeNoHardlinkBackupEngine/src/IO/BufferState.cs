namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Lifecycle of a shared read buffer; state changes are marked as exchanges between the read
    /// and processing threads.
    /// </summary>
    public enum BufferState
    {
        Free,               // Puffer ist leer und wartet im F-Puffer auf weitere Daten.
        Reading,            // Puffer wird im Lesethread bearbeitet. (xchg)
        Processing,         // Puffer wird im Schreibethread oder in der UI bearbeitet. (xchg) 
    }
}
