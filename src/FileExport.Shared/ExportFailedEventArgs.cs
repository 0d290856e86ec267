/*
 * Carries the text of an export error to its event handlers.
 */
using System;

namespace FileExport
{
    public class ExportFailedEventArgs : EventArgs
    {
        public String Message { get; set; }
    }
}
