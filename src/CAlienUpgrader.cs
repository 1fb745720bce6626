/*
 * Runs a reader firmware upgrade, either over a serial port to the reader's bootloader or as an
 * HTTP multipart POST of the firmware file to the reader's upgrade CGI. Upgrade resets the flags
 * and state and picks the path from the argument's type, CAlienComPort2 or string. It then
 * rebuilds that path's BackgroundWorker and calls SerialUpgrade or HttpUpgrade, which prepare a
 * posting-state object and start the worker. The worker's long-running method updates the shared
 * mUpgradeState under moUpgradeStateLock and queues thread-pool callbacks that raise
 * FirmwareUploadProgressChanged, then FirmwareUploadCompleted once DoWork ends. Cancellation is
 * cooperative: CancelUpgrade only flags the workers, and a run stops when it next calls
 * checkCancellation.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Threading;
using System.ComponentModel;

namespace nsLanneVel
{
	/// <summary>
	/// Each Upgrade call replaces the worker, the state object and both callbacks, and the running
	/// worker reads all of them through these fields.
	/// </summary>
	internal sealed class CAlienUpgrader
	{
		#region class Data Members

		/// <summary>
		/// Both events are raised from thread-pool threads, not from the worker or the caller's
		/// thread, and receive the shared UpgradeInfo reference, which the worker may still be
		/// changing.
		/// </summary>
		internal event FirmwareUploadCompletedEventHandler FirmwareUploadCompleted;
		internal event FirmwareUploadProgressChangedEventHandler FirmwareUploadProgressChanged;

		private CAlienComPort2 mComPort;
		/// <summary>
		/// Guards every read and write of mUpgradeState's members between the worker, the pool
		/// callbacks and the UpgradeState getter.
		/// </summary>
		private readonly object moUpgradeStateLock= new object();
		private readonly object moUpgraderLock = new object();
		private readonly bool mbAlienLog;
	 	/// <summary>
	 	/// The single UpgradeInfo for the current run. Progress and completion reports all pass
	 	/// this same object, so a subscriber sees its latest values rather than a snapshot.
	 	/// </summary>
	 	private UpgradeInfo mUpgradeState;

		private BackgroundWorker mTestWorker;
		private BackgroundWorker mHttpWorker;
		private BackgroundWorker mSerialWorker;

		/// <summary>
		/// Set by the serial worker from its DoWork argument; ReaderState tracks how far the
		/// bootloader exchange has got.
		/// </summary>
		private cSerialPostingState mSerialState;

		/// <summary>
		/// Created fresh in each Upgrade call and queued to the thread pool with the current
		/// UpgradeInfo as argument.
		/// </summary>
		private WaitCallback progressCallback;
		private WaitCallback completeCallback;

		/// <summary>
		/// These flags are set on the worker thread and read elsewhere, hence volatile.
		/// mbErrorCancellation makes checkCancellation end a run after a failure just as a user
		/// cancel would.
		/// </summary>
		private volatile bool mbCancelled;
		private volatile bool mbCompleted;
		private volatile bool mbErrorCancellation;

		#endregion class Data Members

		#region construction/destruction

		/// <summary>
		/// The flag is passed to every AlienLog.WriteLine call, so logging is on or off for the
		/// instance's whole life.
		/// </summary>
		internal CAlienUpgrader(bool log)
		{
			this.mbAlienLog = log;
		}

		#endregion constructio/destruction

		#region class public member functions

		/** This member method will cancel an ongoing HTTP or local Serial Upgrade.
		 * 
		 */
		internal void CancelUpgrade()
		{
			// Calls CancelAsync on each worker that exists and ignores any exception. This only
			// sets CancellationPending; the work stops when the long-running method next polls it
			// through checkCancellation.
			if(mHttpWorker != null)
			{
				try
				{
					mHttpWorker.CancelAsync();
				}
				catch{}
			}

			if(mSerialWorker != null)
			{
				try
				{
					mSerialWorker.CancelAsync();
				}
				catch{}
			}

			if(mTestWorker != null)
			{
				try 
				{
					mTestWorker.CancelAsync();
				}
				catch {}
			}
		}

		#region class public properties


		internal object SyncRoot
		{
			get 
			{
				return this.moUpgraderLock;
			}
		}

		/// <summary>
		/// Returns the live object under the lock, not a copy, so later field reads by the caller
		/// are not locked.
		/// </summary>
		internal UpgradeInfo UpgradeState
		{
			get 
			{
				lock(moUpgradeStateLock)
				{
					return mUpgradeState;
				}
			}
		}

		#endregion class public properties

		#endregion class public member functions

		#region class private member functions

		/// <summary>
		/// Prepares and starts one upgrade. obj picks the transport: a CAlienComPort2 means serial,
		/// a string is taken as the reader's HTTP address. filepath is the firmware file. userName
		/// and password are used only by the HTTP path. Any other type throws before a worker
		/// starts.
		/// </summary>
		internal void Upgrade(object obj, string filepath, string userName, string password)
		{
			// Clears the previous run's state and flags so checkCancellation and the end-of-run
			// checks start from false.
			this.mUpgradeState= null;

			this.mbErrorCancellation = false;
			this.mbCompleted = false;
			this.mbCancelled = false;

			object target= null;
			// Tries the port first, then the string, so a value matching neither leaves target
			// null and reaches the throw below.
			target = obj as CAlienComPort2;
			if(target == null)
			{
				target = obj as string;
			}

			if(target == null)
			{
				throw new Exception("Can't initiate upgrading for "+obj.ToString());
			}

			this.mUpgradeState = new UpgradeInfo();
			this.mUpgradeState.Message = "Starting firmware upgrade.";

			// The callbacks are bound here, before either path starts its worker, because the
			// worker queues them from its first step.
			this.progressCallback = new WaitCallback(this.postingWorker_ProgressChanged);
			this.completeCallback = new WaitCallback(this.postingWorker_Completed);

			if(target is CAlienComPort2)
			{
				// Any earlier worker is unhooked and disposed, so the new worker runs with exactly
				// one DoWork handler and a fresh CancellationPending.
				if(mSerialWorker != null)
				{
					mSerialWorker.DoWork -= new DoWorkEventHandler(mSerialWorker_DoWork);
					mSerialWorker.Dispose();
					Thread.Sleep(1);
					mSerialWorker = null;
				}

				mSerialWorker = new BackgroundWorker();
				mSerialWorker.WorkerSupportsCancellation = true;
				mSerialWorker.DoWork += new DoWorkEventHandler(mSerialWorker_DoWork);
				this.SerialUpgrade(target as CAlienComPort2, filepath);
				return;
			}

			if(target is string)
			{
				if(mHttpWorker != null)
				{
					mHttpWorker.DoWork -= new DoWorkEventHandler(mHttpWorker_DoWork);
					mHttpWorker.Dispose();
					Thread.Sleep(1);
					mHttpWorker = null;
				}
				mHttpWorker = new BackgroundWorker();
				mHttpWorker.WorkerSupportsCancellation = true;
				mHttpWorker.DoWork += new DoWorkEventHandler(mHttpWorker_DoWork);
				this.HttpUpgrade(target as String, filepath, userName, password);
			}
		}

		/// <summary>
		/// Probes the reader synchronously on the caller's thread, for up to 5000 on the port's
		/// timeout, to find whether the main application or the bootloader is answering, and only
		/// then hands off to the serial worker.
		/// </summary>
		internal void SerialUpgrade(CAlienComPort2 comPort, string filepath)
		{
			cSerialPostingState state = new cSerialPostingState(comPort, filepath);

			string line = "\r\n\r\n";

			// Two blank lines prompt whichever program is running to print its banner and ">"
			// prompt. A null reply leaves the state as cSerialPostingState set it.
			string result = comPort.SendReadToWithTimeout(line, ">", 5000);
			if(result != null)
			{					
				if(result.IndexOf("Alien") >= 0)
				{
					// main app?
					state.ReaderState = eReaderState.eNone;
				}
				else if(result.IndexOf("Bootloader") >= 0)
				{
					// Upgrader bootloader?
					state.ReaderState = eReaderState.eBootInterrupted;
				}
			}
				

			// Only a recognised banner, "Alien" for the main app or "Bootloader", moves the state
			// off eUnknown; anything else throws and no worker starts.
			if(state.ReaderState != eReaderState.eUnknown)
			{
				this.mSerialWorker.RunWorkerAsync(state);
			}
			else
			{
				throw new Exception("Reader state unknown.");
			}

			Thread.Sleep(0);
			AlienLog.WriteLine(this.mbAlienLog, "After calling RunWorkerAsync() on serial");
			
		}

		private void mSerialWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// A pool thread keeps its name, and a name can be set only once.
			if(Thread.CurrentThread.Name == null)
				Thread.CurrentThread.Name = "My Serial Worker";
			AlienLog.WriteLine(this.mbAlienLog, "Enterring mSerialWorker_DoWork() event-hadnler.");

			// The sender is the worker that raised DoWork; it is passed on so checkCancellation
			// can poll its CancellationPending.
			BackgroundWorker worker = sender as BackgroundWorker;

			this.serialLongRunningMethod(ref worker, ref e);

			UpgradeInfo info = null;
			
			lock(moUpgradeStateLock)
			{
				info = mUpgradeState;
			}

			// Completion is queued after the long-running method returns, on both success and
			// failure, so subscribers always get one completed event per serial run.
			ThreadPool.QueueUserWorkItem(this.completeCallback, info);
			Thread.Sleep(1);

			AlienLog.WriteLine(this.mbAlienLog, "Exiting mSerialWorker_DoWork() event-handler.");
		}

		/// <summary>
		/// Drives the bootloader protocol: break into the bootloader if needed, send the preamble,
		/// upload each line with retries, send DONE, then RUN. It ends by checking that the main
		/// app answers, or else tries to return the reader to the bootloader. Failures are caught
		/// here and recorded in mUpgradeState.Message with mbErrorCancellation set.
		/// </summary>
		private void serialLongRunningMethod(ref BackgroundWorker instance, ref DoWorkEventArgs e)
		{
			int progress= 0;
			string result = null;

			UpgradeInfo info = null;

			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.PercentDone = progress;
				this.mUpgradeState.CanCancel = true;

				info = this.mUpgradeState;
			}

			// Queued pool items may run in any order and in parallel, so a subscriber can see
			// progress reports out of order or after completion.
			ThreadPool.QueueUserWorkItem(this.progressCallback, info);
			Thread.Sleep(1);

			// This early exit comes before StopListening, so the port's listening state is
			// untouched on this path.
			if(this.checkCancellation(ref instance, ref  e))
			{
				return;
			}

			this.mSerialState = e.Argument as cSerialPostingState;

			this.mComPort = this.mSerialState.mComPort;

			// Paired with StartListening after the catch blocks, so listening resumes whether the
			// upgrade succeeded or threw.
			this.mComPort.StopListening();

			try
			{
				// break into bootloader
				if(this.mSerialState.ReaderState == eReaderState.eNone)
				{
					// The main app is rebooted into the bootloader; a null reply means the
					// interrupt was missed and the run fails through the catch below.
					lock(this.moUpgradeStateLock)
					{
						mUpgradeState.BootInterrupt = true;
						result = this.mComPort.RebootToBootloader();
						info = this.mUpgradeState;
					}

					if(result == null)
					{
						throw new Exception("Missed boot interrupt.");
					}

					this.mSerialState.ReaderState = eReaderState.eBootInterrupted;
					Thread.Sleep(1);

					ThreadPool.QueueUserWorkItem(this.progressCallback, info);
					Thread.Sleep(1);

				}

				if(this.mSerialState.ReaderState != eReaderState.eBootInterrupted)
				{
					throw new Exception("Unexpected reader state: "+ this.mSerialState.ReaderState.ToString());
				}

			
				// Issue Preamble
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(1);

				string line = null;
				lock(this.moUpgradeStateLock)
				{
					// Every bootloader command starts with the 0x01 byte and ends with CR LF; the
					// preamble text comes from the posting state.
					line = ""+Convert.ToChar(0x01)+this.mSerialState.msUpgradePreamble+"\r\n";
					mUpgradeState.LastLine = line;
					info = mUpgradeState;
				}
				// The preamble reply gets a longer timeout than the upload lines, which use 15000.
				mComPort.SyncReadTimeout = 40000;

				result = null;
				result = this.mComPort.SendReadTo(line, "\r\n\0");
				if(result == null)
				{
					throw new Exception("Timeout waiting for response to the FLASH command.");
				}

				AlienLog.WriteLine(this.mbAlienLog, "\tResponse to Preamble: "+result.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\0", "\\0"));

				// The reply is accepted if, upper-cased, it contains either marker; anything else
				// is recorded as the message and fails the run.
				if(!result.Trim().ToUpper().Contains("SEND ") && !result.Trim().ToUpper().Contains("PREPARING PIC FOR UPGRADE"))
				{
					lock(this.moUpgradeStateLock)
					{
						mUpgradeState.Message = "Preamble failed.  "+result;
						info = mUpgradeState;
					}

					throw new Exception("Preamble failed.  "+result);
				}
				

				ThreadPool.QueueUserWorkItem(this.progressCallback, info);
				Thread.Sleep(1);

				// Preamble sent.
				this.mSerialState.ReaderState = eReaderState.ePreambleSent;

				// The upload lines are copied into an array so the loop indexes a fixed snapshot
				// of the posting state's list.
				string[] uploadLines = new string[this.mSerialState.maUploadLines.Count];

				int retry = 1;				
				bool bSucess = false;

				this.mSerialState.maUploadLines.CopyTo(uploadLines);
				progress= 0;
				
				lock(this.moUpgradeStateLock)
				{
					this.mUpgradeState.CanCancel = true;
					info = this.mUpgradeState;
				}

				mComPort.SyncReadTimeout = 15000;
				this.mSerialState.ReaderState = eReaderState.eUploading;

				for(int i = 0; i < uploadLines.Length; i++)
				{
					if(this.checkCancellation(ref instance, ref e))
					{
						break;
					}

					retry = 0;
					bSucess = false;

					// This labelled form is only used in progress messages and logs; the bytes
					// sent are built from the raw line inside the retry loop.
					line = "# "+ i.ToString()+": "+uploadLines[i];

					lock(this.moUpgradeStateLock)
					{
						mUpgradeState.Message = "Uploading...";
						mUpgradeState.LastLine = line;
						info = mUpgradeState;
					}

					// Each line gets at most three attempts, and a null, empty or non-"OK" reply
					// counts as a failure. A line that fails all three ends the upload, so DONE is
					// sent only when every line was acknowledged.
					while((retry < 3) && (! bSucess))
					{
						System.Windows.Forms.Application.DoEvents();
						Thread.Sleep(1);

						retry++;
						string command = ""+Convert.ToChar(0x1)+uploadLines[i]+"\r\n";
						// write the line and assume the
						// response is in the read buffer.
						result = this.mComPort.SendReadTo(command,"\0");

						if(result == null)
						{							
							string msg = "Timeout waiting for DSP response to line "+ line;

							lock(this.moUpgradeStateLock)
							{
								mUpgradeState.Message = msg;
								info = mUpgradeState;
							}
							AlienLog.WriteLine(this.mbAlienLog, "CAlienUpgrader.serialLongRunningMethod(): "+msg);
						}
						else if(result == "")
						{
							string msg = "Empty response from DSP to line "+ line;
							
							lock(this.moUpgradeStateLock)
							{
								mUpgradeState.Message = msg;
								info = mUpgradeState;
							}
							
							AlienLog.WriteLine(this.mbAlienLog, "CAlienUpgrader.serialLongRunningMethod(): "+msg);
						}
						else if(!result.Contains("OK"))
						{		
							string msg = "Bad response to line "+line+": "+result.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\0", "\\0");
							
							lock(this.moUpgradeStateLock)
							{
								mUpgradeState.Message = msg;
								info = mUpgradeState;
							}
							AlienLog.WriteLine(this.mbAlienLog, "CAlienUpgrader.serialLongRunningMethod(): "+msg);
						}
						else
						{
							bSucess = true;
						}
					}

					if(! bSucess)
					{
						break;
					}

					progress = (i * 100)/uploadLines.Length;
					lock(this.moUpgradeStateLock)
					{
						this.mUpgradeState.PercentDone= progress;
						info = this.mUpgradeState;
					}

					ThreadPool.QueueUserWorkItem(this.progressCallback, info);
					Thread.Sleep(1);
				}

				// Upload is over, either complete, stopped by a failed line, or cancelled.
				// Cancelling is turned off from here, as DONE and RUN must finish.
				bool bCancelled = false;

				lock(this.moUpgradeStateLock)
				{
					mUpgradeState.CanCancel = false;
					bCancelled = mUpgradeState.Cancelled;
				}

				// DONE is sent only when the last line was acknowledged. With no upload lines the
				// loop never runs, bSucess stays false and DONE is skipped.
				if(bSucess && ! bCancelled)
				{
					lock(this.moUpgradeStateLock)
					{
						mUpgradeState.Message = "Upload complete. Finalizing...";
						info = mUpgradeState;
					}

					ThreadPool.QueueUserWorkItem(this.progressCallback, info);
					Thread.Sleep(1);

					string doneLine = ""+Convert.ToChar(0x01)+"DONE\r\n";

					result = null;
					result = this.mComPort.SendReadTo(doneLine, "\r\n\0");
					if(result == null)
					{
						lock(this.moUpgradeStateLock)
						{
							mUpgradeState.Message = "Timeout waiting for response to the 'DONE' command.";
							info= mUpgradeState;
						}
						
						ThreadPool.QueueUserWorkItem(progressCallback, info);
						Thread.Sleep(1);
					}
					else
					{
						// set the final status
						lock(this.moUpgradeStateLock)
						{
							mSerialState.ReaderState = eReaderState.eDone;
							mUpgradeState.UploadResult = 0;
							info = mUpgradeState;
						}
						ThreadPool.QueueUserWorkItem(progressCallback, info);
						Thread.Sleep(1);
					}

				}

				// issue the 'run' command
				
				mSerialState.ReaderState = eReaderState.eRunMainApp;

				// RUN is issued on every path that reaches here, including cancel and failed
				// upload, so the reader is always asked to restart its main app.
				lock(moUpgradeStateLock)
				{
					if(mUpgradeState.Cancelled)
					{
						mUpgradeState.Message = "Cancelling firmware upgrade...";
					}
					else
					{
						mUpgradeState.Message = "Starting Main App ...";
					}
					info = mUpgradeState;
				}

				ThreadPool.QueueUserWorkItem(progressCallback, info);
				Thread.Sleep(1);
				
				// RUN waits up to 120000 for the bootloader's exact ready text before the main app
				// prompt is checked.
				this.mComPort.SyncReadTimeout = 120000;												
				
				result = null;
				result = this.mComPort.SendReadTo(""+Convert.ToChar(0x01)+"RUN\r\n","\r\nBoot> Ready\r\n\r\n");

				if(result != null)
				{						
					mSerialState.ReaderState = eReaderState.eReady;
					result = null;
					// A newline should bring back the main app's ">" prompt. Its "Alien" banner is
					// what marks the main app as running again.
					result = this.mComPort.SendReadTo("\n", ">");
				
					if(result != null)
					{
						if(result.Contains("Alien"))
						{						
							lock(this.moUpgradeStateLock)
							{
								this.mUpgradeState.MainAppResult = 0;

								if(!this.mUpgradeState.Cancelled)
								{
									// UpgradeResult becomes 0 only when the run was not cancelled.
									// MainAppResult 0 only records that the main app answered.
									this.mUpgradeState.UpgradeResult = 0;
									this.mUpgradeState.Message = "Done";
								}

								info = this.mUpgradeState;
							}

							ThreadPool.QueueUserWorkItem(progressCallback, info);
							Thread.Sleep(1);

							mSerialState.ReaderState = eReaderState.eNone;
						}
					}
				}

				// The main app was not confirmed, so up to three reboot attempts try to leave the
				// reader at the bootloader.
				if(this.mSerialState.ReaderState != eReaderState.eNone)
				{
					// verify bootloader state.
					
					int i= 0;

					for(i =0; i < 3; i++)
					{
						string bootMsg =this.mComPort.RebootToBootloader();
						if(bootMsg != null)
						{
							result = bootMsg;
							break;
						}
					}

					// i stays below 3 only when an attempt broke out with a reply, and that reply
					// becomes the message. If all three fail, the state is eUnknown and the
					// message keeps the last earlier result.
					if(i < 3)
					{
						mSerialState.ReaderState = eReaderState.eBootInterrupted;
					}
					else
					{
						mSerialState.ReaderState = eReaderState.eUnknown;
					}

					lock(moUpgradeStateLock)
					{
						mUpgradeState.mReaderState = mSerialState.ReaderState;
						mUpgradeState.Message = result;

						info = mUpgradeState;
					}
					ThreadPool.QueueUserWorkItem(progressCallback, info);
					Thread.Sleep(1);
				}
			}
			catch(ThreadAbortException tae)
			{
				// Either catch marks the run as an error, so the end-of-run code and subscribers
				// see the exception message rather than a success.
				this.mbErrorCancellation= true;

				lock(this.moUpgradeStateLock)
				{
					mUpgradeState.Message = tae.Message;
				}

				AlienLog.WriteLine(this.mbAlienLog, "ThreadAbortException in 'CAlienUpgrader.serialLongRunningMethod()': "+tae.Message);
			}
			catch(Exception exc)
			{
				this.mbErrorCancellation = true;

				if(exc != null)
				{

					lock(this.moUpgradeStateLock)
					{
						mUpgradeState.Message = "Exception in 'serialLongRunningMethod()': "+exc.Message;
					}

					AlienLog.WriteLine(this.mbAlienLog, "Exception in CAlienUpgrader.serialLongRunningMethod(): "+exc.Message);
				}
			}

			this.mComPort.StartListening();
			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.CanCancel = false;

				// Cancelled is set only by checkCancellation, so this covers user cancels and
				// error-driven cancels alike. e.Cancel marks the worker result as cancelled.
				if(this.mUpgradeState.Cancelled)
				{												
					this.mUpgradeState.Message = "Cancelled.";
					this.mbCancelled = true;
					e.Cancel  = true;
				}
			}
		}

		/// <summary>
		/// Returns true when the user asked to cancel or a failure set mbErrorCancellation. Either
		/// way it marks the state Cancelled, which the callers treat as the signal to stop.
		/// </summary>
		private bool checkCancellation(ref BackgroundWorker instance, ref DoWorkEventArgs e)
		{
			if(instance.CancellationPending || mbErrorCancellation == true)
			{
				lock(this.moUpgradeStateLock)
				{
					// On an error, the failure message already stored is kept; only a user cancel
					// overwrites it.
					if(! this.mbErrorCancellation)
					{
						mUpgradeState.Message = "Operation has been cancelled by user.";
					}

					mUpgradeState.Cancelled = true;
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Runs on a pool thread and raises FirmwareUploadCompleted. Exceptions from subscribers
		/// are logged, not rethrown, so they cannot reach the thread pool.
		/// </summary>
		private void postingWorker_Completed(object o)
		{
			UpgradeInfo uploadInfo = o as UpgradeInfo;

			AlienLog.WriteLine(this.mbAlienLog, "In 'postingWorker_Completed()' with upgradeInfo = \r\n"+uploadInfo.ToString());

			// A non-UpgradeInfo argument falls back to the current shared state.
			if(uploadInfo == null)
			{
				lock(this.moUpgradeStateLock)
				{
					uploadInfo = this.mUpgradeState;
				}
			}

			if(this.FirmwareUploadCompleted != null)
			{
				try
				{
					this.FirmwareUploadCompleted(uploadInfo);
				}
				catch(Exception exc)
				{
					AlienLog.WriteLine(this.mbAlienLog, "Exception caught in 'postingWorker_Completed()' when raising event: "+exc.Message);
				}
			}
			else
			{
				AlienLog.WriteLine(this.mbAlienLog, "NO subscriber to the FirmwareUploadCompleted event!!!");
			}
		}

		/// <summary>
		/// Runs on a pool thread and raises FirmwareUploadProgressChanged. A null argument becomes
		/// a fresh UpgradeInfo, and any exception from a subscriber is swallowed.
		/// </summary>
		private void postingWorker_ProgressChanged(object o)
		{
			UpgradeInfo uploadInfo = o as UpgradeInfo;
	
			string message = null;

			if(uploadInfo != null)
			{
				message = uploadInfo.Message;
			}
			else
			{
				uploadInfo = new UpgradeInfo();
				message="NULL";
			}

			// Any "Uploading..." report forces CanCancel on the shared object itself, not only in
			// this event.
			if(message.StartsWith("Uploading"))
			{
				uploadInfo.CanCancel= true;
			}

			if(this.FirmwareUploadProgressChanged != null)
			{
				try
				{
					this.FirmwareUploadProgressChanged(uploadInfo);

				}
				catch
				{
				}
			}
			else
			{
				AlienLog.WriteLine(this.mbAlienLog, "NO subscriber to the FirmwareUploadProgressChanged event!!!");
			}
		}

		/// <summary>
		/// Builds a multipart POST of the firmware file to the reader's upgrade CGI with basic
		/// network credentials, opens the file and starts the HTTP worker with everything it needs
		/// in a cHttpPostingState.
		/// </summary>
		internal void HttpUpgrade(string sAddress, string filepath, string userName, string password)
		{			
			string filePath = filepath;
			string fileName = null;

			string contentType = null;
			string boundary = null;

			NameValueCollection formData = null;

			CookieContainer cookieContainer = null;
			
			StringBuilder data = new StringBuilder("");
	
			//Use a default fileName if none is provided

			// name of the form field containing the file.
			//	this name must match what the web page expects.
			if(fileName == null || fileName.Trim().Length == 0)
			{
				fileName = "uploadedFile";
			}

			// name of the MIME type.
			//	this is the value that will appear in the HTTP header.
			if(contentType == null || contentType.Trim().Length == 0)
			{
				contentType = "text/plain";
			}

			// boundary string.
			if(boundary == null || boundary.Trim().Length == 0)
			{
				// The boundary is made from the clock ticks in hex, for example "----------"
				// followed by the tick count, so it changes with each call.
				boundary = "----------" + DateTime.Now.Ticks.ToString("x");
			}
			
			// add fields to the 'data' for the query
			{
				if(formData != null)
				{
					foreach (string name in formData.Keys)
					{
						data.Append(name+"="+formData.Get(name)+"&");
					}
				}
			}

			if(cookieContainer == null)
			{
				// no cookie?
				cookieContainer = new CookieContainer();
			}

			// sAddress is inserted as the host part, so it may carry a port such as host:8080. A
			// string that gives no valid URI throws before any request is made.
			string sUri = "http://"+sAddress+"/cgi-bin/upgrade.cgi";
			{
				Uri httpServer = null;
				try	{httpServer = new Uri(sUri+data.ToString());}	//	construct a new uri for the request
				catch{}

				if(httpServer == null)
				{
					throw new Exception("Bad parameters: "+data.ToString());
				}

				HttpWebRequest webrequest = (HttpWebRequest)HttpWebRequest.Create(httpServer);
				webrequest.CookieContainer = cookieContainer;
				webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
				webrequest.Method = "POST";
				webrequest.Credentials = new NetworkCredential(userName, password);

								
				//build the HTTP header and setup the request
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("--");
					sb.Append(boundary);
					sb.Append("\r\n");
					sb.Append("Content-Disposition: form-data; name=\"");
					sb.Append(fileName);
					sb.Append("\"; filename=\"");
					sb.Append(Path.GetFileName(filePath ));
					sb.Append("\"");
					sb.Append("\r\n");
					sb.Append("Content-Type: ");
					sb.Append(contentType);
					sb.Append("\r\n");
					sb.Append("\r\n");
									
				
					string postHeader = sb.ToString();

					// Header and boundary are ASCII. The file bytes are written raw between them.
					byte[] postHeaderBytes = System.Text.Encoding.ASCII.GetBytes(postHeader);
					byte[] boundaryBytes =System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

					// The file stays open after this method returns; the HTTP worker's DoWork
					// closes it in a finally block.
					FileStream fileStream = new FileStream(filePath,FileMode.Open,FileAccess.Read);
					
					// ContentLength must equal what is finally written. For a 10000-byte file, a
					// 150-byte header and a 40-byte boundary it is 10190, which holds only if the
					// whole file and closeWebrequest's trailing boundary are both written.
					long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
					webrequest.ContentLength = length;

					// The copy buffer is the smaller of 4096 and the file length. A 10000-byte
					// file is read as 4096, 4096 and 1808; an empty file gives a zero-length
					// buffer, and the copy loop ends on its first read.
					int bufferlen = Math.Min(4096, (int)fileStream.Length);

					cHttpPostingState state = new cHttpPostingState(webrequest, postHeaderBytes, boundaryBytes, fileStream, bufferlen, httpServer);

					mHttpWorker.RunWorkerAsync(state);
					Thread.Sleep(0);
					AlienLog.WriteLine(this.mbAlienLog, "After calling RunWorkerAsync() method.");
				}
			}
			
		}
	
		/// <summary>
		/// Runs the HTTP upload on the worker thread, then queues FirmwareUploadCompleted with the
		/// shared state, on every path out of httpLongRunningMethod that does not throw.
		/// </summary>
		private void mHttpWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			AlienLog.WriteLine(this.mbAlienLog, "Enterring mHttpWorker_DoWork() event-handler.");
			
			BackgroundWorker worker = sender as BackgroundWorker;

			try
			{
				httpLongRunningMethod(ref worker, ref e);
			}
			finally
			{
				// The firmware file is closed however the run ended.
				(e.Argument as cHttpPostingState).mFileStream.Close();
			}

			UpgradeInfo upgradeInfo = null;
			
			lock(moUpgradeStateLock)
			{
				upgradeInfo = mUpgradeState;
			}

			ThreadPool.QueueUserWorkItem(this.completeCallback, upgradeInfo);
			Thread.Sleep(1);

			AlienLog.WriteLine(this.mbAlienLog, "Exiting mHttpWorker_DoWork() event-handler.");
		}

		/// <summary>
		/// Writes the header, file and trailing boundary to the request, reads the reader's reply
		/// and turns it into UploadResult, UpgradeResult and Message. Upload progress fills 0 to 50
		/// and the reboot wait fills the rest. Failures set mbErrorCancellation and leave through
		/// checkCancellation.
		/// </summary>
		private void httpLongRunningMethod(ref BackgroundWorker instance, ref DoWorkEventArgs e)
		{
			AlienLog.WriteLine(this.mbAlienLog, "Entered 'httpLongRunningMethod.");

			int progress = 0;
			UpgradeInfo upgradeInfo= null;

			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.PercentDone= progress;
				this.mUpgradeState.CanCancel = true;
				upgradeInfo = this.mUpgradeState;
			}

			ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
			Thread.Sleep(1);

			// Returning here, before the request stream is opened, sends nothing; the file is
			// still closed by the caller's finally.
			if(this.checkCancellation(ref instance, ref  e))
			{
				return;
			}

			cHttpPostingState state = e.Argument as cHttpPostingState;
		
			byte[] buffer = new byte[state.miWriteBufferLen];
			WebRequest webrequest = state.mWebrequest;
		
			// Opening the request stream starts the connection. A failure here ends the run as an
			// error, as a failed upload does.
			Stream stream = null;
			try
			{
				stream = webrequest.GetRequestStream();
			}
			catch(Exception exc)
			{
				lock(this.moUpgradeStateLock)
				{
					mUpgradeState.Message = exc.Message;
				}
				this.mbErrorCancellation = true;
				this.checkCancellation(ref instance, ref e);
				return;
			}

			
			FileStream fileStream = state.mFileStream;
			
			int length = (int)fileStream.Length;

			byte[] boundaryBytes = state.maBoundaryBytes;
			byte[] postHeaderBytes = state.maPostHeaderBytes;
			
			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.PercentDone = progress;
				upgradeInfo = this.mUpgradeState;
			}

			ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
			Thread.Sleep(1);

			if(this.checkCancellation(ref instance, ref  e))
			{
				// Nothing is written yet, so the request is abandoned and its stream closed.
				webrequest.Abort();
				return;
			}

			//write the HTTP header to the request stream.
			stream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

			//write the file to the request stream
			int bytesRead = 0;
			int writtenBytes= 0;

			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.Message = "Uploading firmware file.  Please wait...";
			}

			try
			{
				// Each chunk is written and reported in turn. A cancel seen between chunks ends
				// the body with the trailing boundary before returning.
				while((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					if(instance.CancellationPending)
					{
						// close the websession
						this.closeWebrequest(ref stream, boundaryBytes);

						// CancellationPending is already true here, so this always records the
						// cancel and returns.
						if(this.checkCancellation(ref instance, ref e))
						{
							return;
						}
					}

					writtenBytes+= bytesRead;

					stream.Write(buffer, 0, bytesRead);

					// Upload fills only the first half of the bar: 8192 of 16384 bytes gives 50/2
					// = 25. The multiply is done in long so large files do not overflow int.
					progress = (int)((writtenBytes * 100L)/length)/2;
					lock(this.moUpgradeStateLock)
					{
						this.mUpgradeState.PercentDone = progress;
						upgradeInfo= this.mUpgradeState;
					}
					
					ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
					Thread.Sleep(1);
				}

				AlienLog.WriteLine(this.mbAlienLog, "Upload complete.");
			}
			catch(Exception exc)
			{				
				AlienLog.WriteLine(mbAlienLog, "httpLongRunningMethod(): "+exc.Message);
				// A failed read or write still tries to finish the body. The error message becomes
				// the state and the run ends as an error.
				this.closeWebrequest(ref stream, boundaryBytes);

				lock(this.moUpgradeStateLock)
				{

					mUpgradeState.PercentDone = progress;

					mUpgradeState.Message = exc.Message;
					upgradeInfo = mUpgradeState;
				}
			
				ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
				Thread.Sleep(1);

				this.mbErrorCancellation = true;
				if(this.checkCancellation(ref instance, ref e))
				{
					return;
				}
			}

			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.PercentDone = progress;
				upgradeInfo = this.mUpgradeState;
			}
			
			ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
			Thread.Sleep(1);

			if(this.checkCancellation(ref instance, ref e))
			{
				return;
			}
	
			lock(this.moUpgradeStateLock)
			{
				this.mUpgradeState.PercentDone = progress;
				// UploadResult 0 here only means the body was sent; the reply parsed below
				// overwrites it.
				this.mUpgradeState.UploadResult = 0;
				this.mUpgradeState.Message = "Applying upgrade.  Please wait...";
				this.mUpgradeState.CanCancel = false;
				upgradeInfo = this.mUpgradeState;
			}			

			ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
			Thread.Sleep(1);

			// The trailing boundary completes the body to the declared ContentLength, and the
			// request stream must be closed before GetResponse can read the reply.
			this.closeWebrequest(ref stream, boundaryBytes);

			try
			{
				// get back response
				WebResponse webResponse = webrequest.GetResponse();
				Stream webstream = webResponse.GetResponseStream();

				StreamReader webResponseReader = new StreamReader(webstream);

				string webResponse_asString = null;

				webResponse_asString = webResponseReader.ReadToEnd();
				webResponseReader.Close();
				
				webstream.Close();
				webResponse.Close();
			
				state.mWebrequest = null;

				// parse response data
				if(webResponse_asString != null)
				{
					AlienLog.WriteLine(this.mbAlienLog, "In the httpLongRunninMethod() with upgrade result = "+webResponse_asString.Replace("\0", "\\0").Replace("\n", "\\n").Replace("\r", "\\r"));

					// The reply is read as lines: upload code, then upgrade code, then message.
					// For "0\n0\nRebooting\n", UploadResult and UpgradeResult are 0, Message is
					// "Rebooting" and the reboot wait follows. A reply with no newline is treated
					// as an error message.
					string[] messages = webResponse_asString.Split('\n');
					if(messages.Length > 1)
					{
						lock(this.moUpgradeStateLock)
						{
							this.mUpgradeState.UploadResult = int.Parse(messages[0]);

							if(this.mUpgradeState.UploadResult == 0)
							{
								try
								{
									int i = int.Parse(messages[1]);

									this.mUpgradeState.UpgradeResult = i;

									this.mUpgradeState.Message = messages[2];

									// An upgrade code of -256 is stored as 0 and treated as
									// success; any other nonzero code ends the run as an error.
									if(i == -256)
									{
										i = 0;										
									}
									else if(i != 0)
									{
										this.mbErrorCancellation = true;
										if(this.checkCancellation(ref instance, ref e))
										{
											return;
										}
									}

									this.mUpgradeState.UpgradeResult = i;
								}
								catch
								{
									// A second line that is no number, or no third line, is no
									// result: the run ends as an error with the reply as message.
									this.mUpgradeState.Message = webResponse_asString;
									this.mbErrorCancellation = true;
									if(this.checkCancellation(ref instance, ref e))
									{
										return;
									}
								}
							}
							else
							{
								// A nonzero upload code takes the second line as the error
								// message.
								mUpgradeState.Message = messages[1];
								this.mbErrorCancellation = true;
								if(this.checkCancellation(ref instance, ref e))
								{
									return;
								}
							}
						}
					}
					else
					{
						lock(this.moUpgradeStateLock)
						{
							this.mUpgradeState.Message = webResponse_asString;
							upgradeInfo = this.mUpgradeState;
						}
						ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
						Thread.Sleep(1);

						this.mbErrorCancellation = true;
						if(this.checkCancellation(ref instance, ref e))
						{
							return;
						}
					}
				}
				else
				{
					lock(this.moUpgradeStateLock)
					{
						this.mUpgradeState.Message = "No response from the reader after upgrade.";
						upgradeInfo = this.mUpgradeState;
					}
				
					ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
					Thread.Sleep(1);

					this.mbErrorCancellation = true;
					if(this.checkCancellation(ref instance, ref e))
					{
						return;
					}

				}

				int tstIndex= -1;

				lock(this.moUpgradeStateLock)
				{
					// The reboot wait runs only when the reader's message mentions rebooting, in
					// any letter case; otherwise the run ends at the upload progress.
					tstIndex = this.mUpgradeState.Message.ToLower().IndexOf("rebooting");
				}

				if(tstIndex != -1)
				{
					// wait for reboot
					this.waitForReboot(progress, 50);
				}
			}

			catch(Exception exc)
			{
				// Network errors from GetResponse, and a first line that is not an integer, end up
				// here as an error with the exception's message.
				lock(this.moUpgradeStateLock)
				{
					mUpgradeState.Message = exc.Message;
					upgradeInfo = mUpgradeState;
				}
			
				ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
				Thread.Sleep(1);

				this.mbErrorCancellation = true;
				
				// network error
				if(this.checkCancellation(ref instance, ref e))
				{
					return;
				}
			}

			buffer = null;
			fileStream = null;
		}

		/// <summary>
		/// Ends the multipart body and closes the request stream. Exceptions are ignored, so it can
		/// also be called after a failed write or a second time on the same stream.
		/// </summary>
		private void closeWebrequest(ref Stream stream, byte[] boundaryBytes)
		{
			try
			{
				stream.Write(boundaryBytes, 0, boundaryBytes.Length);	//write out the trailing boundary
				stream.Flush();
				stream.Close();
			}
			catch
			{}
		}

		/// <summary>
		/// Adds reboot progress on top of the upload progress until waitSec seconds have passed
		/// since the start. For example, with waitSec 50 and 10 s elapsed, rebootProgress = 100 -
		/// 40*100/50 = 20, and progress + 10 is reported. Each pass reports the upload progress plus
		/// half of rebootProgress; the loop ends once rebootProgress reaches 100 or goes negative.
		/// </summary>
		private void waitForReboot(int progress, int waitSec)
		{
			UpgradeInfo upgradeInfo = null;
			
			lock(moUpgradeStateLock)
			{
				mUpgradeState.Message = "Rebooting reader.  Please wait...";
				mUpgradeState.CanCancel = false;

				upgradeInfo = mUpgradeState;
			}
			
			ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
			Thread.Sleep(1);

			// The elapsed time is measured from before the first one-second pause, so the first
			// report already shows about 2 percent progress for a 50-second wait.
			DateTime start = DateTime.Now;
			
			Thread.Sleep(1000);
			int counter = 0;
			do
			{
				int percentRange= 100;
				// The value grows with elapsed whole seconds. With waitSec 50 it is 50 at 25 s, so
				// 50 + 25 = 75 is reported, and it reaches 100 at 50 s, which ends the loop.
				int rebootProgress = (percentRange - ((waitSec - (int)DateTime.Now.Subtract(start).TotalSeconds))*100/waitSec);
				
				counter =  rebootProgress;

				lock(moUpgradeStateLock)
				{
					this.mUpgradeState.PercentDone= progress + (rebootProgress/2);
					upgradeInfo = mUpgradeState;
				}
						
				ThreadPool.QueueUserWorkItem(this.progressCallback, upgradeInfo);
				// Only a 1 ms sleep separates passes, so a report is queued about every
				// millisecond until the wait ends.
				Thread.Sleep(1);
			}while((counter < 100) && (counter >= 0));
		}

		#endregion class private member functions


	}
}
