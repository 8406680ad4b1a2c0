// Stand-in telephony server (see StandInServer.cs): server facts and settings, server-side file work, conversions and speech.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using VoiceElements.Common;
using VoiceElements.Interface;

namespace VoiceElements.StandIn
{
    public partial class StandInServer
    {
        /// <summary>How long an external program (gs, espeak-ng) may run.</summary>
        public const int ProgramTimeout = 60000;

        private string[] m_Voices;

        /// <summary>What the server holds: its channels of each kind and its voice, fax and conference resources.</summary>
        public ServerInfo GetServerInfo()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            lock (m_SyncVar)
            {
                foreach (Resource resource in m_Resources.Values)
                {
                    counts[resource.Kind] = counts.GetValueOrDefault(resource.Kind) + 1;
                }
            }
            ServerInfo info = new ServerInfo();
            info.ServerName = Environment.MachineName;
            info.AnalogChannelCount = counts.GetValueOrDefault("Analog");
            info.DigitalChannelCount = counts.GetValueOrDefault("Digital");
            info.MsiChannelCount = counts.GetValueOrDefault("Msi");
            info.SipChannelCount = counts.GetValueOrDefault("Sip");
            info.T1ChannelCount = counts.GetValueOrDefault("T1");
            info.ConferenceResourceCount = counts.GetValueOrDefault("Conference");
            info.FaxResourceCount = counts.GetValueOrDefault("Fax");
            info.VoiceResourceCount = counts.GetValueOrDefault("Voice");
            return info;
        }

        /// <summary>The text-to-speech voices: the espeak-ng voices, by the name its -v option takes.</summary>
        public string[] Voices()
        {
            if (m_Voices == null)
            {
                List<string> voices = new List<string>();
                string[] lines = Run("espeak-ng", null, "--voices").Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] words = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1 && !voices.Contains(words[1]))
                    {
                        voices.Add(words[1]);
                    }
                }
                m_Voices = voices.ToArray();
            }
            return m_Voices;
        }

        partial void RegisterFileHandlers()
        {
            Command("info", "", delegate (string[] a)
            {
                ServerInfo info = GetServerInfo();
                Write("  {0}: {1} SIP, {2} analog, {3} T1, {4} digital, {5} MSI channels; {6} voice, {7} fax, {8} conference resources", info.ServerName, info.SipChannelCount,
                    info.AnalogChannelCount, info.T1ChannelCount, info.DigitalChannelCount, info.MsiChannelCount, info.VoiceResourceCount, info.FaxResourceCount, info.ConferenceResourceCount);
            });
            Command("clients", "", delegate (string[] a)
            {
                foreach (Client client in Clients)
                {
                    Write("  {0}: CacheMode {1}, CacheName {2}, AutoAssignVoiceResources {3}, SingleClientMode {4}, PingTimeoutInterval {5}", client.Username, client.CacheMode,
                        client.CacheName, client.AutoAssignVoiceResources, client.SingleClientMode, client.PingTimeoutInterval);
                }
            });

            On("TelephonyServer.GetServerInfo.Invoke", delegate (Client client, VPacket vp)
            {
                ServerInfo info = GetServerInfo();
                return Reply(client.Guid, "TelephonyClient.GetServerInfo.Reply", delegate (VPacket r) { info.Serialize(r.BinaryWriter); });
            });
            On("TelephonyServer.Voices.Get", delegate (Client client, VPacket vp)
            {
                string[] voices = Voices();
                return Reply(client.Guid, "TelephonyClient.Voices.Reply", delegate (VPacket r) { r.Serialize(voices); });
            });
            On("TelephonyServer.PingTimeoutInterval.Invoke", delegate (Client client, VPacket vp)
            {
                client.PingTimeoutInterval = vp.BinaryReader.ReadInt32();
                return Reply(client.Guid, "TelephonyClient.PingTimeoutInterval.Reply", null);
            });
            On("TelephonyServer.SetSingleClientMode.Invoke", delegate (Client client, VPacket vp)
            {
                client.SingleClientMode = true;
                return Reply(client.Guid, "TelephonyClient.SetSingleClientMode.Reply", null);
            });
            On("TelephonyServer.AutoAssignVoiceResources.Set", delegate (Client client, VPacket vp)
            {
                client.AutoAssignVoiceResources = vp.BinaryReader.ReadBoolean();
                return Reply(client.Guid, "TelephonyClient.AutoAssignVoiceResources.Reply", null);
            });
            On("TelephonyServer.CacheMode.Set", delegate (Client client, VPacket vp)
            {
                client.CacheMode = (CacheMode)vp.BinaryReader.ReadInt32();
                return Reply(client.Guid, "TelephonyClient.CacheMode.Reply", null);
            });
            On("TelephonyServer.CacheName.Set", delegate (Client client, VPacket vp)
            {
                client.CacheName = vp.ReadNullableString();
                return Reply(client.Guid, "TelephonyClient.CacheName.Reply", null);
            });
            On("TelephonyServer.IsFileCached.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                FileInformation fileInformation = (FileInformation)vp.Deserialize();
                bool cached = client.CacheMode == CacheMode.NameOnly ? File.Exists(fileInformation.FileName) : IsCached(fileInformation);
                return Reply(client.Guid, "TelephonyClient.IsFileCached.FileInformation.Reply", delegate (VPacket r) { r.BinaryWriter.Write(cached); });
            });

            // NameOnly mode: the wave and image commands work on the server's own disk.
            OnFiles("WaveAppend", WaveUtility.Append);
            OnFiles("TifToTif", TifConverter.TifToTif);
            OnFiles("JpgToTif", TifConverter.JpgToTif);
            OnFiles("TifToPdf", TifConverter.TifToPdf);
            OnFile("TelephonyServer.WaveAppendFromVap.FileInformation.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                string baseFile = ((FileInformation)vp.Deserialize()).FileName;
                string vapFile = ((FileInformation)vp.Deserialize()).FileName;
                WaveUtility.AppendFromVap(baseFile, vapFile, (int[])vp.Deserialize());
                return Reply(client.Guid, "TelephonyClient.WaveAppendFromVap.FileInformation.FileInformation.Reply", null);
            });
            OnFile("TelephonyServer.WaveConcat.FileInformation[].FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                FileInformation[] inputs = (FileInformation[])vp.Deserialize();
                string outputFile = ((FileInformation)vp.Deserialize()).FileName;
                WaveUtility.Concat(Array.ConvertAll(inputs, delegate (FileInformation input) { return input.FileName; }), outputFile);
                return Reply(client.Guid, "TelephonyClient.WaveConcat.FileInformation[].FileInformation.Reply", null);
            });
            OnFile("TelephonyServer.WaveGetComment.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                string comment = WaveUtility.WaveGetComment(((FileInformation)vp.Deserialize()).FileName);
                return Reply(client.Guid, "TelephonyClient.WaveGetComment.FileInformation.Reply", delegate (VPacket r) { r.WriteNullableString(comment); });
            });
            OnFile("TelephonyServer.WaveWriteComment.FileInformation.string.Invoke", delegate (Client client, VPacket vp)
            {
                string fileName = ((FileInformation)vp.Deserialize()).FileName;
                WaveUtility.WaveWriteComment(fileName, (string)vp.Deserialize());
                return Reply(client.Guid, "TelephonyClient.WaveWriteComment.FileInformation.string.Reply", null);
            });

            // Work handed to other programs or done here: the input is pulled from the client and the output pushed to
            // it with CacheMode.DataOnly, else both are on the server's own disk.
            OnFile("TelephonyServer.PdfToTif.FileInformation.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                byte[] pdf = ReadInput(client, (FileInformation)vp.Deserialize());
                string outputFile = ((FileInformation)vp.Deserialize()).FileName;
                byte[] tif = RunOnFiles(pdf, delegate (string input, string output)
                {
                    Run("gs", null, "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=tiffg4", "-r204x196", "-sOutputFile=" + output, input);
                });
                WriteOutput(client, outputFile, tif);
                return Reply(client.Guid, "TelephonyClient.PdfToTif.FileInformation.FileInformation.Reply", null);
            });
            OnFile("TelephonyServer.TtsToFile.string.FileInformation.string.Invoke", delegate (Client client, VPacket vp)
            {
                string text = vp.ReadNullableString();
                string outputFile = ((FileInformation)vp.Deserialize()).FileName;
                string voice = vp.ReadNullableString();
                byte[] wave = RunOnFiles(null, delegate (string input, string output)
                {
                    if (String.IsNullOrEmpty(voice))
                    {
                        Run("espeak-ng", text, "--stdin", "-w", output);
                    }
                    else
                    {
                        Run("espeak-ng", text, "--stdin", "-w", output, "-v", voice);
                    }
                });
                WriteOutput(client, outputFile, wave);
                return Reply(client.Guid, "TelephonyClient.TtsToFile.string.FileInformation.string.Reply", null);
            });
            OnFile("TelephonyServer.TrimAudio.Invoke", delegate (Client client, VPacket vp)
            {
                FileInformation input = (FileInformation)vp.Deserialize();
                string outputFile = ((FileInformation)vp.Deserialize()).FileName;
                float dbTrigger = vp.BinaryReader.ReadSingle();
                int debouncerMs = vp.BinaryReader.ReadInt32();
                int leadInMs = vp.BinaryReader.ReadInt32();
                int trailOutMs = vp.BinaryReader.ReadInt32();
                WriteOutput(client, outputFile, TrimAudio(ReadInput(client, input), input.FileName, dbTrigger, debouncerMs, leadInMs, trailOutMs));
                return Reply(client.Guid, "TelephonyServer.TrimAudio.Reply", null);
            });
        }

        /// <summary>A file command whose failures (a missing file, a bad path) reach the client as refusals, not as a broken link.</summary>
        private void OnFile(string packetType, Handler handler)
        {
            On(packetType, delegate (Client client, VPacket vp)
            {
                try
                {
                    return handler(client, vp);
                }
                catch (ElementsException)
                {
                    throw;
                }
                catch (Exception exp)
                {
                    throw new ElementsException(packetType + ": " + exp.Message);
                }
            });
        }

        /// <summary>A command X.FileInformation.FileInformation that works from one file of the server's disk into another.</summary>
        private void OnFiles(string name, Action<string, string> work)
        {
            OnFile("TelephonyServer." + name + ".FileInformation.FileInformation.Invoke", delegate (Client client, VPacket vp)
            {
                string inputFile = ((FileInformation)vp.Deserialize()).FileName;
                work(inputFile, ((FileInformation)vp.Deserialize()).FileName);
                return Reply(client.Guid, "TelephonyClient." + name + ".FileInformation.FileInformation.Reply", null);
            });
        }

        /// <summary>An input file's data (see ReadClientFile); a file named without its size and date is pulled afresh.</summary>
        private byte[] ReadInput(Client client, FileInformation fileInformation)
        {
            if (fileInformation.ModifiedDate == DateTime.MinValue)
            {
                lock (m_FileCache)
                {
                    m_FileCache.Remove(fileInformation.FileName);
                    m_FileCacheInfo.Remove(fileInformation.FileName);
                }
            }
            return ReadClientFile(client, fileInformation);
        }

        /// <summary>Writes an output file: into the client's file with CacheMode.DataOnly, else onto the server's own disk.</summary>
        private void WriteOutput(Client client, string fileName, byte[] data)
        {
            if (client.CacheMode == CacheMode.DataOnly)
            {
                PushClientFile(client, fileName, data);
            }
            else
            {
                File.WriteAllBytes(fileName, data);
            }
            Write("Wrote {0} ({1} bytes) for {2}.", fileName, data.Length, client.Username);
        }

        /// <summary>Lets work read an input (when there is one) and write an output in a directory of its own; returns the output.</summary>
        private static byte[] RunOnFiles(byte[] input, Action<string, string> work)
        {
            DirectoryInfo directory = Directory.CreateTempSubdirectory("standin");
            try
            {
                string inputFile = Path.Combine(directory.FullName, "input");
                string outputFile = Path.Combine(directory.FullName, "output");
                if (input != null)
                {
                    File.WriteAllBytes(inputFile, input);
                }
                work(inputFile, outputFile);
                if (!File.Exists(outputFile))
                {
                    throw new ElementsException("The conversion wrote no output.");
                }
                return File.ReadAllBytes(outputFile);
            }
            finally
            {
                directory.Delete(true);
            }
        }

        /// <summary>Runs a program the work is handed to; refuses, naming it, when it is missing, fails or hangs.  Returns its output.</summary>
        private static string Run(string program, string input, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(program);
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardInputEncoding = new UTF8Encoding(false);
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception exp)
            {
                throw new ElementsException(program + " is not installed on the telephony server: " + exp.Message);
            }
            using (process)
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                try
                {
                    process.StandardInput.Write(input ?? "");
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // It exited without reading its input: its exit code tells why.
                }
                if (!process.WaitForExit(ProgramTimeout))
                {
                    process.Kill(true);
                    throw new ElementsException(program + " did not finish within " + ProgramTimeout / 1000 + " seconds.");
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    string[] lines = (error.Result + "\n" + output.Result).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    throw new ElementsException(program + " failed with exit code " + process.ExitCode + (lines.Length > 0 ? ": " + lines[0] : "."));
                }
                return output.Result;
            }
        }

        /// <summary>
        /// Cuts the leading and trailing audio below dbTrigger (dBFS, measured over 10 ms) from an 8 or 16 bit PCM wave
        /// file, keeping leadInMs before the first and trailOutMs after the last run of at least debouncerMs of louder audio.
        /// </summary>
        internal static byte[] TrimAudio(byte[] wave, string fileName, float dbTrigger, int debouncerMs, int leadInMs, int trailOutMs)
        {
            int fmt = -1;
            int fmtSize = 0;
            int data = -1;
            int dataSize = 0;
            if (wave.Length >= 12 && Encoding.ASCII.GetString(wave, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wave, 8, 4) == "WAVE")
            {
                for (int position = 12, size; position + 8 <= wave.Length; position += 8 + size + (size & 1))
                {
                    size = (int)Math.Min(BitConverter.ToUInt32(wave, position + 4), (uint)(wave.Length - position - 8));
                    string chunkId = Encoding.ASCII.GetString(wave, position, 4);
                    if (chunkId == "fmt " && size >= 16)
                    {
                        fmt = position + 8;
                        fmtSize = size;
                    }
                    else if (chunkId == "data" && data < 0)
                    {
                        data = position + 8;
                        dataSize = size;
                    }
                }
            }
            int bits = fmt < 0 ? 0 : BitConverter.ToUInt16(wave, fmt + 14);
            if (data < 0 || (bits != 8 && bits != 16) || BitConverter.ToUInt16(wave, fmt) != 1 || BitConverter.ToUInt16(wave, fmt + 12) == 0)
            {
                throw new ElementsException("TrimAudio needs an 8 or 16 bit PCM wave file: " + fileName + " is not one.");
            }
            int sampleRate = BitConverter.ToInt32(wave, fmt + 4);
            int blockAlign = BitConverter.ToUInt16(wave, fmt + 12);
            int windowBytes = Math.Max(1, sampleRate / 100) * blockAlign;
            int windows = (dataSize + windowBytes - 1) / windowBytes;
            int debounce = Math.Max(1, (debouncerMs + 9) / 10);

            // The first and the last window of runs of loud windows at least debounce long.
            int first = -1;
            int last = -1;
            int run = 0;
            for (int window = 0; window < windows; window++)
            {
                int start = data + window * windowBytes;
                int end = Math.Min(start + windowBytes, data + dataSize);
                double sum = 0;
                int samples = 0;
                for (int p = start; p + bits / 8 <= end; p += bits / 8, samples++)
                {
                    double sample = bits == 16 ? BitConverter.ToInt16(wave, p) : (wave[p] - 128) * 256;
                    sum += sample * sample;
                }
                bool loud = samples > 0 && 10 * Math.Log10(sum / samples / (32768.0 * 32768.0)) >= dbTrigger;
                run = loud ? run + 1 : 0;
                if (run >= debounce)
                {
                    first = first < 0 ? window - debounce + 1 : first;
                    last = window;
                }
            }

            long from = 0;
            long to = 0;
            if (first >= 0)
            {
                from = Math.Max(0, (long)first * windowBytes - (long)leadInMs * sampleRate / 1000 * blockAlign);
                to = Math.Min(dataSize, (long)(last + 1) * windowBytes + (long)trailOutMs * sampleRate / 1000 * blockAlign);
            }
            MemoryStream trimmed = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(trimmed);
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write((int)(4 + 8 + fmtSize + (fmtSize & 1) + 8 + (to - from) + ((to - from) & 1)));
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(fmtSize);
            bw.Write(wave, fmt, fmtSize);
            bw.Write(new byte[fmtSize & 1]);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write((int)(to - from));
            bw.Write(wave, data + (int)from, (int)(to - from));
            bw.Write(new byte[(to - from) & 1]);
            bw.Flush();
            return trimmed.ToArray();
        }
    }
}
