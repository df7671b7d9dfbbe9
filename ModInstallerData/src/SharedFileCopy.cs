using System.IO;
using System.Windows;

namespace ModInstallerData
{
    /// <summary>
    /// Delegate to handle copy process on the CustomFileCopier class.
    /// The event CustomFileCopier.OnProgressChanged is raised when the progress in copy process is changed
    /// <param name="Percentage">Current percentage of the copied file</param>    
    /// </summary>
    public delegate void ProgressChangeDelegate(double Percentage, ref bool Cancel);

    /// <summary>
    /// Copier class to Copy file with raising event if the copy process is changed.
    /// The event CustomFileCopier.OnProgressChanged is raised when the progress in copy process is changed
    /// </summary>

    internal class CustomFileCopier
    {
        /// <summary>
        /// Both paths are stored as given and are opened only when Copy runs.
        /// </summary>
        public CustomFileCopier(string Source, string Dest)
        {
            this.SourceFilePath = Source;
            this.DestFilePath = Dest;

            // The empty handlers keep both events non-null, so Copy can raise them without a null
            // check even when nobody has subscribed.
            this.OnProgressChanged += delegate (double Value, ref bool Cancel) { };
            this.OnComplete += delegate () { };
        }
        /// <summary>
        /// Public function to start copy process.
        /// </summary>
        public void Copy()
        {
            // Progress is reported once per block, so a 3.5 MB file reports four times, the last
            // at 100.
            byte[] buffer = new byte[1024 * 1024]; // 1MB buffer
            bool cancelFlag = false;

            using (FileStream source = new FileStream(SourceFilePath, FileMode.Open, System.IO.FileAccess.Read))
            {
                long fileLength = source.Length;
                // CreateNew throws IOException if the destination already exists, so an existing
                // file is never overwritten.
                using (FileStream dest = new FileStream(DestFilePath, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write))
                {
                    long totalBytes = 0;
                    int currentBlockSize = 0;

                    // For an empty source the first Read returns 0, so the loop body and its
                    // division by fileLength never run.
                    while ((currentBlockSize = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalBytes += currentBlockSize;
                        double persentage = totalBytes * 100.0 / fileLength;

                        dest.Write(buffer, 0, currentBlockSize);

                        // Reset before every call so that a handler which leaves Cancel untouched
                        // lets the copy continue.
                        cancelFlag = false;
                        OnProgressChanged(persentage, ref cancelFlag);

                        if (cancelFlag == true)
                        {
                            // Cancelling stops after the current block has been written, and the
                            // partial destination file stays on disk.
                            break;
                        }
                    }
                }
            }

            // Raised after both normal completion and cancellation, so this event alone cannot
            // tell the two apart.
            OnComplete();
        }

        /// <summary>
        /// Public property to get the source file path
        /// </summary>
        public string SourceFilePath { get; set; }

        /// <summary>
        /// Public property to get the destnation file path
        /// </summary>
        public string DestFilePath { get; set; }

        /// <summary>
        /// Event raised when the progress in the copy process is changed
        /// </summary>
        public event ProgressChangeDelegate OnProgressChanged;
        public delegate void Completedelegate();
        public event Completedelegate OnComplete;       
    }
}
