/*
 * Writes timestamped, thread-tagged lines to a log file, echoes each line to Trace and raises
 * MessageLogged with it. Every public Write, WriteWithId, WriteException and WriteWithFrame
 * overload formats its text and then hands it to Write(int, string). That method filters by
 * LogLevel, builds the line under a lock on the instance, and checks the file size on every
 * eleventh write. When the file is larger than the configured limit, CycleLog closes it and
 * renames it with a timestamp suffix. It then reopens the log name through OpenLog and deletes the
 * oldest renamed files beyond the configured history count. OpenLog reloads application settings
 * each time it runs, so size changes apply at the next cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace VoiceElements.Common
{
    /// <summary>
    /// Handlers receive the fully formatted line, including timestamp and trailing CRLF, or an
    /// empty string when the log stream is closed.
    /// </summary>
    public delegate void MessageLogged(string message);
    public class Log
    {
        /// <summary>
        /// Raised after each write that passes the level filter, after the lock has been released.
        /// </summary>
        public event MessageLogged MessageLogged;
        FileStream m_LogStream;
        int m_LogWriteCount;
        string m_LogName;
        /// <summary>
        /// Minimum level to write; entries below it are dropped. Write(string) and the
        /// WriteException overloads without a level use 0, so any LogLevel above 0 suppresses them.
        /// </summary>
        public int LogLevel = 0;
        private bool m_AlwaysExpanded;
		/// <summary>
		/// ThreadStatic, so each thread has its own value; when either identifier is non-null,
		/// lines written from that thread gain two fixed-width columns.
		/// </summary>
		[ThreadStatic]
		public static string Identifier1;
        [ThreadStatic]
        public static string Identifier2;

        int m_LoggingFileSizeMB = 10; // Default to 10mb of log size

		/// <summary>
		/// Byte limit derived from m_LoggingFileSizeMB; the initial value 10485760 is 10 * 1024 *
		/// 1024, and OpenLog overwrites it from settings.
		/// </summary>
		int m_LoggingFileSize = 10485760;

        /// <summary>
        /// The file is opened inside the constructor, so any exception from opening it propagates
        /// to the caller.
        /// </summary>
        public Log(string logname)
        {
            m_LogName  = logname;
            OpenLog();
            Write("Initializing Logging Class");
            Write("Log Name: "+m_LogName);
        }
        void OpenLog()
        {
            lock(this)
            {
                // Reloading before every open means a changed LoggingFileSizeMB setting takes
                // effect when the log is reopened after cycling.
                VoiceElements.Properties.Settings.Default.Reload();
                // Append mode keeps existing content, and FileShare.Read lets other readers open
                // the file while it is being written.
                m_LogStream = new FileStream(m_LogName, FileMode.Append, FileAccess.Write, FileShare.Read, 1);
                m_LogWriteCount = 0;

                m_LoggingFileSizeMB = VoiceElements.Properties.Settings.Default.LoggingFileSizeMB;
                m_LoggingFileSize = m_LoggingFileSizeMB * 1024 * 1024;
            }
        }
        public void CloseLog()
        {
            lock(this)
            {
                if (m_LogStream != null)
                {
                    m_LogStream.Close();
                    m_LogStream = null;
                }
            }
        }
        /// <summary>
        /// Runs with the lock already held by Write; Monitor locks are reentrant, so the nested
        /// lock here does not block.
        /// </summary>
        void CycleLog()
        {
            lock(this)
            {
                bool cannotDelete;
                m_LogStream.Close();
                cannotDelete = false;
                string dirname = Path.GetDirectoryName(m_LogName);
                string fname = Path.GetFileNameWithoutExtension(m_LogName);
				string fext = Path.GetExtension(m_LogName);
                string newName;
                if ((dirname == null) || (dirname == string.Empty))
                {
                    // A log named "app.log" is renamed to "app" plus a dot-separated timestamp
                    // (year through milliseconds) plus ".log".
                    newName = fname + DateTime.Now.ToString(".yyyyMMdd.HH.mm.ss.fff")+ fext;
                }
                else
                {
                    newName = Path.Combine(dirname, fname + DateTime.Now.ToString(".yyyyMMdd.HH.mm.ss.fff")+ fext);
                }
                // If a file with the same timestamped name cannot be deleted, the rename is
                // skipped, and the current file is reopened in append mode and keeps growing.
                if (File.Exists(newName))
                {
                    try
                    {
                        File.Delete(newName);
                    }
                    catch
                    {
                        cannotDelete=true;
                    }
                }
                if (!cannotDelete)
                {
                    try
                    {
                        // A failed move is ignored; OpenLog then appends to the same, still
                        // oversized file.
                        File.Move(m_LogName, newName);
                    }
                    catch
                    {
                    }
                }
                // Reopening also resets m_LogWriteCount to 0, so the next size check happens after
                // another eleven writes.
                OpenLog();

				int historyCount = 2;

				// The setting overrides the default of 2, and any value of 1 or less is forced
				// back to 2.
				historyCount = Properties.Settings.Default.LoggingFileHistoryCount;

					// This just to be safe, don't want to accidentally erase everything
					if (historyCount <= 1)
					{
						historyCount = 2;
					}

                // Delete old logs
                string[] fileStr = null;

                        // Look in local directory if no directory specified
                        if ((dirname == null) || (dirname == string.Empty))
                        {
                            fileStr = Directory.GetFiles(Environment.CurrentDirectory, fname+".*"+fext, SearchOption.TopDirectoryOnly);
                        }
                        else
                        {
                            fileStr = Directory.GetFiles(dirname, fname + ".*" + fext, SearchOption.TopDirectoryOnly);
                        }
 
                if (fileStr != null)
                {
                    List<string> renamedList = new List<string>();
                    foreach(string s in fileStr)
                    {
                        renamedList.Add(s);
                    }
                    // The timestamp suffix runs from year down to milliseconds, so for one log
                    // name, ascending order is oldest first.
                    renamedList.Sort();
                    int numLogs = renamedList.Count;
                    // Keeps historyCount-1 renamed files beside the live one; for example,
                    // historyCount 3 with 5 matches gives delCount 3, deleting the three oldest. A
                    // zero or negative count deletes nothing.
                    int delCount = numLogs - (historyCount-1);

                    for (int i=0; i<delCount;i++)
                    {
                        try
                        {
							File.Delete(renamedList[i]);
                        }
                        catch 
                        {
                        }
                    }
                }
            }
        }

        public void WriteWithFrame(string LogEntry)
        {
            lock (this)
            {
                ExtractDecoration(LogEntry);

                StackFrame stackFrame;
                string methodName;

                // Frame 1 is the method that called WriteWithFrame, so its name is prefixed as
                // "(Name) - ".
                stackFrame = new StackFrame(1, false);
                methodName = stackFrame.GetMethod().Name;

                Write("(" + methodName + ") - " + LogEntry);
            }
        }

        public void WriteWithFrame(int logLevel, string LogEntry)
        {
            lock (this)
            {
                ExtractDecoration(LogEntry);

                StackFrame stackFrame;
                string methodName;

                stackFrame = new StackFrame(1, false);
                methodName = stackFrame.GetMethod().Name;

                Write(logLevel, "(" + methodName + ") - " + LogEntry);
            }
        }

        /// <summary>
        /// String.Format throws FormatException if s has unbalanced braces or refers to a missing
        /// argument.
        /// </summary>
        public void Write(string s, params object[] args)
        {
            lock (this)
            {
				string logMsg = String.Format(s, args);
                Write(logMsg);
            }
        }
        public void Write(int logLevel, string s, params object[] args)
        {
            lock (this)
            {
				string logMsg = String.Format(s, args);
                Write(logLevel, logMsg);
            }
		}
        /// <summary>
        /// Prefixes the formatted text with the id and ": ".
        /// </summary>
        public void WriteWithId(string id, string s, params object[] args)
        {
            lock (this)
            {
				string logMsg = id+": "+String.Format(s, args);
                Write(logMsg);
            }
		}
        public void WriteWithId(int logLevel, string id, string s, params object[] args)
        {
            lock (this)
            {
				string logMsg = id+": "+String.Format(s, args);
                Write(logLevel, logMsg);
            }
		}

        public void WriteException(Exception ex, string s, params object[] args)
        {
            lock (this)
            {
				string logMsg = String.Format(s, args);
                WriteException(ex, logMsg);
            }
		}
        public void WriteException(int logLevel, Exception ex, string s, params object[] args)
        {
            lock (this)
            {
                string logMsg = String.Format(s, args);
                WriteException(logLevel, ex, logMsg);
            }
        }

        /// <summary>
        /// Logs the message, the exception's message and stack trace, and only one level of inner
        /// exception.
        /// </summary>
        public void WriteException(Exception ex, string message)
        {
            if (ex.InnerException != null)
            {
                Write(message + "\r\n Ex: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n IEx: "+ex.InnerException.Message + "\r\n"+ ex.InnerException.StackTrace );
            }
            else
            {
                Write(message + "\r\n Ex: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        public void WriteException(int logLevel, Exception ex, string message)
        {
            if (ex.InnerException != null)
            {
                Write(logLevel, message + "\r\n Ex: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n IEx: " + ex.InnerException.Message + "\r\n" + ex.InnerException.StackTrace);
            }
            else
            {
                Write(logLevel, message + "\r\n Ex: " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        public bool AlwaysExpanded
        {
            get
            {
                return m_AlwaysExpanded;
            }
            set
            {

                m_AlwaysExpanded = value;
            }
        }

        public void Write(string LogEntry)
        {
            Write(0,LogEntry);
        }

        public void Write(int logLevel, string LogEntry)
        {
            // The level check happens before taking the lock, so filtered entries cost no locking.
            if (logLevel < LogLevel)
            {
                return;
            }

            string logStr = "";

            lock (this)
            {
                // Only validates a leading "[...]" tag and may log a warning; the entry itself is
                // written unchanged.
                ExtractDecoration(LogEntry);

                if (m_LogStream != null)
                {
                    string dStr = DateTime.Now.ToString(@"yy/MM/dd - HH:mm:ss.fff");
                    string tNum = "";
                    if (Thread.CurrentThread.Name == null)
                    {
                        // For example, managed thread id 26 gives "001A (no thread name)", 21
                        // characters, padded to 25.
                        tNum = Thread.CurrentThread.ManagedThreadId.ToString("X4") + " (no thread name)";
                    }
                    else
                    {
                        tNum = Thread.CurrentThread.ManagedThreadId.ToString("X4") + " " + Thread.CurrentThread.Name;
                    }
                    if (tNum.Length > 25)
                    {
                        tNum = tNum.Substring(0, 25);
                    }
                    else
                    {
                        tNum = tNum.PadRight(25);

                    }

                    // Expanded layout adds Identifier1 cut or padded to 30 characters and
                    // Identifier2 to 15, with empty strings used for null.
                    if (this.AlwaysExpanded || (Identifier1 != null ) || (Identifier2 != null))
                    {
                        string id1 = Identifier1 ?? "";

                        if (id1.Length > 30)
                        {
                            id1 = id1.Substring(0, 30);
                        }
                        else
                        {
                            id1 = id1.PadRight(30);

                        }
                        string id2 = Identifier2 ?? "";

                        if (id2.Length > 15)
                        {
                            id2 = id2.Substring(0, 15);
                        }
                        else
                        {
                            id2 = id2.PadRight(15);
                        }
						logStr = string.Format (CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}{5}", dStr, tNum, id1, id2, LogEntry, "\r\n");
                    }
                    else
                    {
						logStr = string.Format (CultureInfo.InvariantCulture, "{0} {1} {2}{3}", dStr, tNum, LogEntry, "\r\n");
                    }

                    // ASCII encoding produces one byte per character, replacing non-ASCII
                    // characters with '?', so logStr.Length equals the byte count.
                    m_LogStream.Write(System.Text.Encoding.ASCII.GetBytes(logStr), 0, logStr.Length);
                    m_LogStream.Flush();
                    Trace.Write(logStr);
                    m_LogWriteCount++;
                    // The size is checked only every eleventh write, so the file can pass the
                    // limit by up to ten more lines.
                    if (m_LogWriteCount > 10)
                    {
                        m_LogWriteCount = 0;
                        if (m_LogStream.Length > m_LoggingFileSize)
                        {
                            string adStr = "Recycling Log\r\n";
                            // This notice is written to the old file before it is renamed.
                            logStr= DateTime.Now.ToString(@"yy/MM/dd - HH:mm:ss.fff") + " /" + m_LogName + "/ " + adStr;
                            m_LogStream.Write(System.Text.Encoding.ASCII.GetBytes(logStr), 0, logStr.Length);
                            CycleLog();

                        }
                    }
                }
            }

            // Copying the delegate to a local keeps it from becoming null between the check and
            // the call.
            MessageLogged messageLogged = MessageLogged;
            if (messageLogged != null)
            {
                messageLogged(logStr);
            }
        }

        /// <summary>
        /// Checks a leading tag such as "[TECH, OPS] text": fields are split on spaces and commas,
        /// TECH and OPS are accepted, and any other field adds an "Unknown Decoration!" line.
        /// </summary>
        private void ExtractDecoration(string message)
        {


            // Write calls back into this method with the warning text, which does not start with
            // "[", so the nesting stops there.
            lock (this)
            {
                try
                {
                    if (!message.StartsWith("["))
                    {
                        return;
                    }

                    int endBracket = message.IndexOf("]", 0);

                    if (endBracket <= 0)
                    {
                        return;
                    }

                    string msg = message.Substring(endBracket + 1);

                    // For "[TECH,OPS] hi", endBracket is 9 and fields is "TECH,OPS".
                    string fields = message.Substring(1, endBracket - 1);

                    string separators = " ,";
                    char[] sepChars = separators.ToCharArray();

                    string[] sArray = fields.Split(sepChars);

                    foreach (string f in sArray)
                    {
                        // A comma followed by a space produces empty pieces, which are skipped.
                        if (f.Length == 0)
                        {
                            continue;
                        }
                        switch (f)
                        {
                            case "TECH":
                                break;
                            case "OPS":
                                break;
                            default:
                                Write("Unknown Decoration! \r\n  Original Message: " + message);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A null message, for example, fails at StartsWith and is reported here
                    // instead of being thrown to the caller.
                    Write("Unknown Error In Extract Decoration! \r\n   Error: " + ex.Message + "\r\n   Original Message: " + message);
                }
            }

        }
    }
}
