/*
 * Tests Log, the file logger. The first test covers level filtering, exception formatting and the
 * MessageLogged event. The second replaces the host's config file with size and history settings,
 * writes enough to force several rotations, and then checks which files remain. The settings test
 * alters shared config, so its collection runs with parallelization off, and it restores the saved
 * config in finally.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using VoiceElements.Common;
using Xunit;

namespace VoiceElements.Tests
{
    // The rotation test changes the host's config file: run it alone
    [CollectionDefinition("LogSettings", DisableParallelization = true)]
    public class LogSettingsCollection { }

    [Collection("LogSettings")]
    public class LogTests : IDisposable
    {
        readonly string m_Dir = Directory.CreateTempSubdirectory("velog").FullName;

        public void Dispose() { Directory.Delete(m_Dir, true); }

        [Fact]
        public void WritesLevelsAndExceptionsAndRaisesMessageLogged()
        {
            string file = Path.Combine(m_Dir, "app.log");
            // Opening the log writes an initialization line before any message.
            Log log = new Log(file);
            List<string> logged = new List<string>();
            log.MessageLogged += m => logged.Add(m);
            // With LogLevel 2, the level-1 write is dropped while the level-2 and level-3 writes
            // are kept.
            log.LogLevel = 2;

            log.Write(1, "too low {0}", 1);
            log.Write(2, "kept {0}", 2);
            log.WriteException(3, new Exception("outer", new Exception("inner")), "failed {0}", "x");
            log.CloseLog();

            string text = File.ReadAllText(file);
            Assert.Contains("Initializing Logging Class", text);
            Assert.DoesNotContain("too low", text);
            Assert.Contains("kept 2\r\n", text);
            // After the formatted message, the exception's message follows on a new line after "
            // Ex: ", and the inner exception's message follows after "IEx: ".
            Assert.Contains("failed x\r\n Ex: outer", text);
            Assert.Contains("IEx: inner", text);
            // Only the two kept messages raise MessageLogged, and each of them appears in the file
            // text.
            Assert.Equal(2, logged.Count);
            Assert.All(logged, m => Assert.Contains(m, text));
        }

        [Fact]
        public void RotatesBySizeAndKeepsTheHistoryCount()
        {
            // The settings come from the host's config file, which Log reloads when it opens
            string config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            // The current config is saved so that finally can put it back, or delete the file when
            // there was none.
            string saved = File.Exists(config) ? File.ReadAllText(config) : null;
            File.WriteAllText(config + ".tmp", @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System.Configuration.ConfigurationManager"">
      <section name=""VoiceElements.Properties.Settings"" type=""System.Configuration.ClientSettingsSection, System.Configuration.ConfigurationManager"" />
    </sectionGroup>
  </configSections>
  <applicationSettings>
    <VoiceElements.Properties.Settings>
      <setting name=""LoggingFileSizeMB"" serializeAs=""String"">
        <value>1</value>
      </setting>
      <setting name=""LoggingFileHistoryCount"" serializeAs=""String"">
        <value>3</value>
      </setting>
    </VoiceElements.Properties.Settings>
  </applicationSettings>
</configuration>");
            // The new config is written to a .tmp file and then moved over the real one with
            // overwrite on, replacing it in one step.
            File.Move(config + ".tmp", config, true);
            try
            {
                string file = Path.Combine(m_Dir, "rot.log");
                Log log = new Log(file);
                string line = new string('x', 1000);
                // Each write is 1000 characters plus a line ending, so 4300 writes come to over
                // 4.3 MB; with a 1 MB limit, that crosses the limit four times.
                for (int i = 0; i < 4300; i++) log.Write(line);   // about 4.5 MB: four rotations
                log.CloseLog();

                // 3 files in all: the current one and the two newest rotated ones
                string[] rotated = Directory.GetFiles(m_Dir, "rot.*.log");
                // A history count of 3 includes the current file, so only the two newest of the
                // four rotated files are kept.
                Assert.Equal(2, rotated.Length);
                Assert.Equal(3, Directory.GetFiles(m_Dir).Length);
                // A rotated file ends just past 1 MB, because the limit is checked as the writes
                // cross it.
                Assert.All(rotated, f => Assert.InRange(new FileInfo(f).Length, 1024 * 1024, 1100 * 1024));
                Assert.InRange(new FileInfo(file).Length, 1, 1024 * 1024);

                // the log can't be renamed (here it was removed): logging goes on in a new file
                string gone = Path.Combine(m_Dir, "gone.log");
                Log goneLog = new Log(gone);
                File.Delete(gone);
                // About 1.1 MB of writes pushes the missing file past the limit, so rotation runs
                // on a file that is no longer there.
                for (int i = 0; i < 1100; i++) goneLog.Write(line);
                goneLog.Write("still logging");
                goneLog.CloseLog();
                Assert.Contains("still logging", File.ReadAllText(gone));
            }
            finally
            {
                // The saved config is restored even when an assertion fails, so other tests read
                // the host's own settings.
                if (saved == null) File.Delete(config); else File.WriteAllText(config, saved);
            }
        }
    }
}
