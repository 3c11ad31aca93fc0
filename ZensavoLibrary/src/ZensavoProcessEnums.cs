namespace Zensavo
{
    /// <summary>
    /// Status
    ///  values correspond to EvnoLio's processing status
    /// </summary>
    public enum ProcessingStatus
    {
      Unknown = 0,  //Client side assigned status - no interactions with server occurred
      /// <summary>
      /// Numeric values must stay matched to the server's processing status codes.
      /// </summary>
      Processing = 1,
      Processed = 2,
      Failed = 3
    }

    /// <summary>
    /// Values are ordered by sync progress from NotSynced through Synced, with Error kept last and
    /// outside that sequence.
    /// </summary>
    public enum SyncStatus
    {
      NotSynced = 0,
      UploadingInput = 1,
      Processing = 2,
      DownloadingInput = 3,
      DownloadingOutput = 4,
      Synced = 5,
      Error = 6
    }
}
