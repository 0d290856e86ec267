namespace FileExport.Helper
{
    /// <summary>
    /// Event handler for progress percentage changed trigger.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="args">Event args.</param>
    /// <seealso cref="ProgressPercentageChangedEventArgs"/>
    public delegate void ProgressPercentageChangedEventHandler(object sender, ProgressPercentageChangedEventArgs args);

    /// <summary>
    /// Event handler for events triggered by export jobs failures.
    /// </summary>
    /// <param name="sender">Sender, should be an export job instance.</param>
    /// <param name="args">Event arguments, containing failure reason (message).</param>
    /// <seealso cref="FailedEventArgs"/>
    public delegate void FailedEventHandler(object sender, FailedEventArgs args);
}
