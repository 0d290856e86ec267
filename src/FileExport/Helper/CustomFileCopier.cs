using System;
using System.IO;
using System.Net;

namespace FileExport.Helper
{
	/// <summary>
	/// Copies one local file or http download to DestinationPath, reports progress as it goes, and
	/// reports the outcome through Completed, Cancelled or Failed.
	/// </summary>
	public class CustomFileCopier
	{
        //#############################################################
        // Members
        #region members

        int m_refProgressPercentage = 0;
        protected Stream m_refInputStream;
		
		bool m_bCopyRequired = false;
		bool m_bCopyCancelled = false;

		long m_nTotalBytesToCopy = 0;
		long m_nCopiedBytes = 0;

		long m_nTotalBytesToReceive = 0;
		long m_nReceivedBytes = 0;
		WebClient m_refWebClient = null;

        bool m_bOverwriteExistingFile = false;

        #endregion
        
        
        //#############################################################
        // Properties
        #region properties

        internal long Id { get; set; }
		public Uri Source { get; protected set; }
		public string DestinationPath { get; protected set; }
		public int ProgressPercentage
		{
			get { return m_refProgressPercentage; }
			// Raises only on a real change. The delta is new minus old, e.g. 40 to 55 gives a
			// delta of 15.
			protected set
			{
				if (m_refProgressPercentage != value)
				{
					int nOldValue = m_refProgressPercentage;
					m_refProgressPercentage = value;
					RaiseProgressPercentageChanged(m_refProgressPercentage, value - nOldValue);
				}
			}
		}
		public Stream InputStream
		{
			get { return m_refInputStream; }
			set
			{
				Stream refOldValue = m_refInputStream;
				// Assigning the stream already held does nothing, so one stream does not start a
				// copy twice.
				if (ValidateInputStreamChange(refOldValue, value) == true)
				{
					m_refInputStream = value;
					HandleInputStreamChanged(refOldValue, m_refInputStream);
				}
			}
		}
		protected virtual bool ValidateInputStreamChange(Stream refOldValue, Stream refRequestedValue)
		{
			return (refOldValue != refRequestedValue);
		}
		protected virtual void HandleInputStreamChanged(Stream refOldValue, Stream refNewValue)
		{
			if (m_bCopyRequired == true)
			{
                // Cleared before copying because setting InputStream to null below re-enters this
                // method. With the flag still set, that would copy again from a null stream.
                m_bCopyRequired = false;
                // The copier owns the stream it is handed and disposes it after the copy.
                using (refNewValue)
                {
                    Copy(refNewValue, this.DestinationPath);
                }

                InputStream = null;
            }
			else if (m_bCopyCancelled == true)
				RaiseCancelled();
		}
        
        #endregion


        //#############################################################
        // Events
        #region events

        public event ProgressPercentageChangedEventHandler ProgressPercentageChanged;
		protected void RaiseProgressPercentageChanged(int totalProgression, int delta)
		{
			if (this.ProgressPercentageChanged != null)
				this.ProgressPercentageChanged(this, new ProgressPercentageChangedEventArgs(totalProgression, delta));
		}

		public event EventHandler Completed;
		protected void RaiseCompleted()
		{
			if (this.Completed != null)
				this.Completed(this, EventArgs.Empty);
		}

		public event EventHandler Cancelled;
		protected void RaiseCancelled()
		{
            if (this.Cancelled != null)
                this.Cancelled(this, EventArgs.Empty);
		}

        public event FailedEventHandler Failed;
        protected void RaiseFailed(ErrorType error, Exception ex)
        {
            if (this.Failed != null)
                this.Failed(this, new FailedEventArgs() { ErrorType = error, Exception = ex });
        }

        #endregion


        //#############################################################
        // Methods
        #region methods

        public CustomFileCopier(Uri sourceUri, string destinationFilePath, bool overwriteExistingFiles)
		{
			this.Source = sourceUri;
			this.DestinationPath = destinationFilePath;
            m_bOverwriteExistingFile = overwriteExistingFiles;
		}

		/// <summary>
		/// Initializes the copy operation.
		/// </summary>
		/// <remarks>
		/// This method will trigger logic to start downloading/copying from the source file.
		/// The <see cref="CustomFileCopier.ProgressPercentageChanged"/> event is raised to notify of the
		/// download/copy progression.
		/// When the InputStream to copy from is available, the <see cref="CustomFileCopier.Copy"/> method
		/// can be called to finish the copy operation.
		/// </remarks>
		public void InitializeCopy()
		{
			// Local files are copied synchronously on the calling thread. Downloads return at once
			// and finish on a WebClient callback.
			if (this.Source.IsFile)
			{
				//file protocol, no need to download, just getting a stream on the source file
				using (Stream source = GetDataStream(this.Source))
				{
					Copy(source, this.DestinationPath);
				}
			}
			else
			{
				DownloadFile(this.Source, this.DestinationPath);
			}
		}
		
		/// <summary>
		/// Initiates the copy of the file to the destination path.
		/// </summary>
		/// <remarks>
		/// Call this method will ask the <see cref="CustomFileCopier"/> to start copying the file
		/// from the <see cref="CustomFileCopier.InputStream"/> to the <see cref="CustomFileCopier.DestinationPath"/> path.
		/// The <see cref="CustomFileCopier.ProgressPercentageChanged"/> event is raised to notify of the
		/// copy progression.
		/// </remarks>
		public void Copy()
		{
			// With no stream yet, the copy is deferred. It runs as soon as InputStream is
			// assigned, on the thread that assigns it.
			if (InputStream == null)
				m_bCopyRequired = true;
			else
            {
                using (this.InputStream)
                {
                    Copy(this.InputStream, this.DestinationPath);
                }

                InputStream = null;
            }
		}

		public void CancelCopy()
		{
			// Also drops a deferred copy. A copy already writing stops at its next buffer. A
			// download is cancelled through WebClient, which reports back through
			// DownloadDataCompleted.
			m_bCopyRequired = false;
			m_bCopyCancelled = true;
			if (m_refWebClient != null)
				m_refWebClient.CancelAsync();
		}

		/// <summary>
		/// Copies the InputStream into the destination file
		/// </summary>
		private void Copy(Stream inputStream, string destinationFilePath)
		{
            // The stream must be seekable. One that cannot seek throws at the Seek below and is
            // reported as Error_000, which is why downloads are buffered in memory first.
            try
            {
				// Make sure we are at the beginning of the stream before we start to write
				inputStream.Seek(0, SeekOrigin.Begin);

                if (m_bOverwriteExistingFile == false)
                {
                    // Each candidate is built from the original name: with name.ext and name
                    // (1).ext present, the file becomes name (2).ext.
                    int nCopySuffix = 1;
                    string strFileName = Path.GetFileNameWithoutExtension(destinationFilePath);
                    string strFileDirectory = Path.GetDirectoryName(destinationFilePath);
                    string strFileExtension = Path.GetExtension(destinationFilePath);
                    while (File.Exists(destinationFilePath))
                    {
                        destinationFilePath = Path.Combine(strFileDirectory, strFileName + " (" + nCopySuffix + ")" + strFileExtension);
                        nCopySuffix++;
                    }
                }

                this.m_nTotalBytesToCopy = inputStream.Length;
			
				//test if the destination drive has enough free space
				string drive = Path.GetPathRoot(destinationFilePath);
				DriveInfo driveInfo = DrivesManager.GetDrive(drive);
				// A file exactly as large as the free space is refused. When no drive has this
				// root, the check is skipped.
				if (driveInfo != null && driveInfo.AvailableFreeSpace <= m_nTotalBytesToCopy)
				{
					RaiseFailed(ErrorType.Error_013, null);
					return;
				}

                // Open the file stream to write to the destination path
                using (FileStream destination = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
                {
                    //write the file bytes from the input stream to the destination stream
                    int nRead = 0;
                    // The file was opened with FileMode.Create, which truncates an existing file;
                    // that is how overwriting works. Cancellation is checked before each read, so
                    // it takes effect within one 32768-byte block.
                    byte[] buffer = new byte[32768];
                    while ((m_bCopyCancelled == false) && (nRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destination.Write(buffer, 0, nRead);
                        m_nCopiedBytes += nRead;
                        UpdateProgress();
                    }
                }

                // A cancelled copy removes its partial file. If the delete fails, Failed
                // (Error_009) is raised and Cancelled still follows it.
                if (this.m_bCopyCancelled == true)
				{
					//cancel requested
					if (File.Exists(destinationFilePath))
					{
						try
						{
							File.Delete(destinationFilePath);
						}
						catch (Exception ex)
						{
							RaiseFailed(ErrorType.Error_009, ex);
						}
					}
					RaiseCancelled();
					return;
				}
			}
			catch (FileNotFoundException ex)
			{
                //case of file being deleted whilst copying
                if(m_nCopiedBytes > 0)
				{
					RaiseFailed(ErrorType.Error_005, ex);
				}
				return;
			}
			catch (UnauthorizedAccessException ex)
			{
				RaiseFailed(ErrorType.Error_006, ex);
				return;
			}
			catch (Exception ex)
			{
				RaiseFailed(ErrorType.Error_000, ex);
				return;
			}

			//everything successfull, copy complete
			ProgressPercentage = 100;
			RaiseCompleted();
		}

		/// <summary>
		/// Downloads the file into the InputStream
		/// </summary>
		private void DownloadFile(Uri sourceUri, string destinationFilePath)
		{
			//note: the underlying stream returned by WebClient.OpenRead() does not support seeking. 
			//We cannot then use this stream as an input
			
			if (sourceUri != null && !sourceUri.IsFile)
			{
				// DownloadDataAsync keeps the whole body in memory. The destination path travels
				// as the user state to the completed handler.
				this.m_refWebClient = new WebClient();
				this.m_refWebClient.DownloadDataCompleted += OnWebClientDownloadDataCompleted;
				this.m_refWebClient.DownloadProgressChanged += OnWebClientDownloadProgressChanged;

				try
				{
					m_refWebClient.DownloadDataAsync(sourceUri, destinationFilePath);
				}
				catch (WebException ex)
				{
					RaiseFailed(ErrorType.Error_007, ex);
					m_refWebClient = null;
				}
			}
		}

		private void OnWebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs args)
		{
            // Seeding the copy total with the download size counts the download and the disk write
            // as equal halves. For a 1000-byte file, 500 bytes received shows 25%, a finished
            // download 50%, and the finished copy 100%.
            m_nTotalBytesToReceive = args.TotalBytesToReceive;
            m_nReceivedBytes = args.BytesReceived;
			if (m_nTotalBytesToCopy == 0)
				m_nTotalBytesToCopy = m_nTotalBytesToReceive;
			UpdateProgress();
		}

		private void OnWebClientDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs args)
		{
			if (m_refWebClient != null)
			{
				// The client is released before any event is raised, so a later CancelCopy no
				// longer reaches it.
				m_refWebClient.DownloadDataCompleted -= OnWebClientDownloadDataCompleted;
				m_refWebClient.Dispose();
				m_refWebClient = null;
			}

			string destinationFilePath = args.UserState as string;

			// Raised when CancelCopy cancelled the WebClient; no file has been written at this
			// point.
			if (args.Cancelled == true)
			{
				RaiseCancelled();
			}
			else if(args.Error == null)
			{
				if (args.Result != null)
				{
					// Counts the download as fully received even if the last progress report fell
					// short.
					m_nReceivedBytes = m_nTotalBytesToReceive;
					 
					//memory stream will be disposed after the copy
					using (MemoryStream memory = new MemoryStream(args.Result))
					{
						Copy(memory, destinationFilePath);//custom copy method
					}
				}
				else
				{
					RaiseFailed(ErrorType.Error_008, null);
					return;
				}
			}
			else
			{
				RaiseFailed(ErrorType.Error_008, args.Error);
			}
		}

		private void UpdateProgress()
		{
            // For a local file only the copy terms are non-zero, so progress is copied bytes over
            // file length. The product is taken in long, so 3 GB times 100 does not overflow.
            long totalBytes = (this.m_nTotalBytesToReceive + this.m_nTotalBytesToCopy);
			long totalCopied = (this.m_nReceivedBytes + this.m_nCopiedBytes);
            this.ProgressPercentage = (int)((totalCopied * 100) / totalBytes);
		}

		private Stream GetDataStream(Uri fileUri)
		{
			// Any failure, such as a missing file, gives null; Copy then throws on the null stream
			// and reports Error_000. The caller owns and disposes the returned stream.
			try
			{
				WebClient webClient = new WebClient();
                Stream stream = webClient.OpenRead(fileUri.AbsoluteUri);
                webClient.Dispose();

                return stream;
			}
			catch (Exception)
			{
				return null;
			}
		}

        #endregion
        
    }

    /// <summary>
    /// Provides data for the ProgressPercentageChanged event.
    /// </summary>
    public class ProgressPercentageChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The total progression of the job (in percent: 0 to 100)
		/// </summary>
		public int TotalProgression { get; protected set; }

		/// <summary>
		/// The increment since last ProgressPercentageChanged
		/// </summary>
		public int DeltaProgression { get; protected set; }

		public ProgressPercentageChangedEventArgs(int totalProgression, int delta)
		{
			this.TotalProgression = totalProgression;
			this.DeltaProgression = delta;
		}
	}

    /// <summary>
    /// Provides data for the Failed event.
    /// </summary>
    public class FailedEventArgs : EventArgs
    {
        /// <summary>
        /// The error type
        /// </summary>
        public ErrorType ErrorType { get; set; }
        
        /// <summary>
        /// The error exception
        /// </summary>
        public Exception Exception { get; set; }
    }
}
