/*
 * Prepares a file for upload over a serial port. The constructor picks a line prefix and a
 * preamble command from the file extension, then reads the whole file into memory as prefixed
 * lines and totals their length. ReaderState is guarded by a lock so it can be read and set from
 * different threads.
 */
using System;
using System.Collections;
using System.IO;

namespace nsLanneVel
{
	internal sealed class cSerialPostingState : cPostingStateBase
	{
		internal string     	msUpgradePreamble = "";
		internal string     	msUpgradePrefix = "";
		internal CAlienComPort2	mComPort;
        internal FileStream mFileStream;
        internal ArrayList  maUploadLines;
        internal int miBytesCount;
		internal int		miWriteBufferLen = 4096;

        /// <summary>
        /// Starts as eUnknown until a caller sets it.
        /// </summary>
        private eReaderState meReaderState = eReaderState.eUnknown;
        private readonly object moStateLock = new object ();

        internal eReaderState ReaderState
        {
            get { lock (moStateLock) return (meReaderState);  }
            set  { lock (moStateLock) meReaderState = value; }
        }

        internal cSerialPostingState(CAlienComPort2 comPort, string filepath)
        {
            mComPort = comPort;
            loadFile(filepath);
        }

		private void loadFile(string filepath)
        {
			// The extension test is case-sensitive: lowercase .hex maps to PIC, uppercase .HEX to
			// CORE and .m00 to BPT_DSP. Any other ending throws, as does a name shorter than four
			// characters.
			if (filepath.EndsWith(".hex"))
            {
				msUpgradePrefix = "PIC:";
				msUpgradePreamble = "FLASH PIC";
			}
			else
            {
				int len = filepath.Length;
				if (len < 4)
                {
					throw(new Exception ("Bad file name."));
				}
				string fileEnd = filepath.Substring(len-4,4);
				if (fileEnd == ".HEX")
                {
					msUpgradePrefix = "CORE";
					msUpgradePreamble = "FLASH CORE";
				}
				else if (fileEnd == ".hex")
                {
					msUpgradePrefix = "PIC:";
					msUpgradePreamble = "FLASH PIC";
				}
				else if (fileEnd == ".m00")
                {
					msUpgradePrefix = "BPT_DSP:";
					msUpgradePreamble = "FLASH BPT_DSP";
				}
				else
                {
					throw(new Exception ("Wrong file type: " + fileEnd + "."));
				}
			}

			if (msUpgradePrefix.Length > 0 && msUpgradePreamble.Length > 0)
            {
				maUploadLines = new ArrayList();
                StreamReader sr = File.OpenText(filepath); 
				//open file here, don't rely on constructor to open
				//file asynchroneusly
				string line, buildLine;
				while ((line = sr.ReadLine()) != null)
                {
                    // Blank lines stay empty rather than taking the prefix.
                    if (line.Length > 0)
                        buildLine = msUpgradePrefix + line;
                    else
                        buildLine = "";
                    maUploadLines.Add(buildLine);
                    // Counts characters of the built line without line endings, so with prefix
                    // PIC: a line ABC adds 7.
                    miBytesCount += buildLine.Length;
				}
				sr.Close(); // close here, don't rely on MyForm to close
                // file stream
			}
		}
	} // class cSerialPostingState : cPostingStateBase
}
