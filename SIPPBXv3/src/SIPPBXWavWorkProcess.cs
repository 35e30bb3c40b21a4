/*
 * Post-processes recorded WAV files on one background thread. AddJob queues a file name with a
 * target type and an encode flag under a lock; the thread started by StartConvert moves all queued
 * jobs into its own queue about every 500 ms and handles them one by one. For each job it checks
 * that the file exists, is not locked and has a nonzero data chunk. It then converts the file to
 * MP3 in process (type 1), to a GSM-suffixed WAV through sox.exe (type 2), or leaves it (type 0),
 * optionally runs GTEncode on the result, and deletes the source once a distinct output file
 * exists. pbx and env must be set before StartConvert, because Wav2MP3 and the logging read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WaveLib;
using System.Net.Sockets;
using System.Collections;
using System.Security;
using System.Windows.Forms;
using Yeti.MMedia;
using Yeti.MMedia.Mp3;
using NAudio.Wave;
using NAudio;

namespace SIPPBXv3
{
    public class SIPPBXWavWorkProcess
    {
        /// <summary>
        /// Created once in the constructor; a Thread can be started only once, so calling
        /// StartConvert again after StopConvert throws ThreadStateException.
        /// </summary>
        public Thread workThread;
        public Queue<SIPPBXWavProcessWrap> fnList;
        bool isExiting;
        public SIPPBX pbx;
        public GTSIPPBXEnv env;
        /// <summary>
        /// UserName, Password and Domain are used only to run sox.exe under another account, and
        /// only when UserName is non-empty and Password is non-null.
        /// </summary>
        public string UserName;
        public SecureString Password;
        public string Domain;
        public SIPPBXWavWorkProcess()
        {
            fnList = new Queue<SIPPBXWavProcessWrap>();
            workThread = new Thread(new ParameterizedThreadStart(Run));
            isExiting = false;
            pbx = null;
            env = null;
            UserName = "";
            Password = null;
            Domain = "";
        }
        /// <summary>
        /// Run is static, so the instance is passed as the thread parameter.
        /// </summary>
        public void StartConvert()
        {
            isExiting = false;
            workThread.Start(this);
        }
        /// <summary>
        /// Blocks until Run returns. Run reads the flag only between batches, so a batch in
        /// progress still finishes first, including its 500 ms pauses and any sox runs; jobs still
        /// in fnList are left unprocessed.
        /// </summary>
        public void StopConvert()
        {
            isExiting = true;
            workThread.Join();
        }
        /// <summary>
        /// type selects the output (0 keep the WAV, 1 MP3, 2 _gsm.wav, 3 a .wzp name), and encode 1
        /// asks for GTEncode afterwards. The lock is on the same queue object that Run locks.
        /// </summary>
        public void AddJob(string fn, int type,int encode)
        {
            SIPPBXWavProcessWrap wrap = new SIPPBXWavProcessWrap();
            wrap.fn = fn;
            wrap.type = type;
            wrap.encode = encode;
            lock (fnList)
            {
                fnList.Enqueue(wrap);
            }
        }
        /// <summary>
        /// Starts the program at lamePath with priority 0 and the quoted input and output names;
        /// without waitFlag it returns as soon as the process has been launched.
        /// </summary>
        public void mciConvertWavMP3(string lamePath,string fileName, bool waitFlag)

        {
            // Replace is case-sensitive and replaces every occurrence, so a name without a
            // lower-case ".wav" produces an output path equal to the input.
            string outPath = fileName.Replace(".wav", ".mp3");
        
            string arguments = "--priority 0 \"" + fileName +"\" \"" + outPath +"\"";
            System.Diagnostics.Process lameProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = "\"" + lamePath + "\"",
                Arguments = arguments,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized
            });

             if (waitFlag)
            {
                lameProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Works in three steps: it rewrites the source as PCM when GTAPI_AMULAW2PCM reports 1,
        /// resamples it to 16 kHz into a temp file, and encodes that temp file to mp3Path. The
        /// source WAV is kept here; Run decides whether to delete it.
        /// </summary>
        public void Wav2MP3(string wavPath,string mp3Path)
        {
            string temp_dir = pbx.pbx_dir + @"\temp\";
            string wavename = SIPPBX.GetFileNameOnly(wavPath);
            string ext = SIPPBX.getFileExtension(wavPath);
            // The temp name puts "~" between the base name and the extension, as returned by the
            // two SIPPBX helpers, inside the PBX temp folder.
            string tempWavPath = temp_dir + wavename +"~" + ext;
            // Only when the call returns 1 is the original replaced by the temp output, so the
            // steps below read the rewritten file; any other result leaves the original in place.
            int rc = GTAPIASM.GTAPIEnv.GTAPI_AMULAW2PCM(wavPath,tempWavPath);
            if (rc == 1)
            {
                File.Delete(wavPath);
                // File.Move fails if the target exists, which is why the original is deleted
                // first.
                File.Move(tempWavPath, wavPath);
            }
            using (WaveFileReader record = new WaveFileReader(wavPath))
            {
                {
                    // Keeps the source's bits per sample and channel count and changes only the
                    // rate to 16000 Hz. This block is outside the try below, so an exception here
                    // leaves the temp file and propagates to Run, which logs it and keeps the
                    // source.
                    NAudio.Wave.WaveFormat pcm = new NAudio.Wave.WaveFormat(16000, record.WaveFormat.BitsPerSample, record.WaveFormat.Channels);
                    // Reuses tempWavPath, overwriting whatever the PCM step left there.
                    using (WaveFileWriter resizedFile = new WaveFileWriter(tempWavPath, pcm))
                    {
                        using (WaveFormatConversionStream convertedFile = new WaveFormatConversionStream(pcm, record))
                        {
                            convertedFile.Position = 0;
                            byte[] buffer = new byte[1024];
                            // Copies in 1024-byte pieces until Position reaches Length; the check
                            // on b stops the loop if Read returns nothing before that point.
                            while (convertedFile.Position < convertedFile.Length)
                            {
                                int b = convertedFile.Read(buffer, 0, 1024);
                                if (b <= 0)
                                {
                                    break;
                                }
                                resizedFile.Write(buffer, 0, b);
                            }
                            // Closing the writer finalises the WAV header before the MP3 step
                            // reopens the same file.
                            resizedFile.Close();
                        }
                    }
                }
            }

            try
            {
                WaveLib.WaveStream waveStream;
                Mp3WriterConfig mp3WriterConfig;
                Mp3Writer mp3Writer;

                // Create a stream from wav file
                waveStream = new WaveLib.WaveStream(tempWavPath);

                // Setup mp3 output to match the stream above.
                mp3WriterConfig = new Mp3WriterConfig(waveStream.Format);

                try
                {
                    // Create Mp3 writer.
                    mp3Writer = new Mp3Writer(new FileStream(mp3Path, FileMode.Create), mp3WriterConfig);

                    try
                    {
                        // Simple copy statement.
                        byte[] buffer = new byte[ mp3Writer.OptimalBufferSize ];
                        int iBytesRead = 0;
                        int iDataLength = 0;

                        while((iBytesRead = waveStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            mp3Writer.Write(buffer, 0, iBytesRead);
                            iDataLength += iBytesRead;
                        }
                    }
                    finally
                    {
                        // Close the resources.
                        mp3Writer.Close();
                    }
                }
                finally
                {
                    // Always close the resources.
                    waveStream.Close();
                }
            }
            catch (Exception e)
            {
                // A partial MP3 is removed and the error goes to the caller, which logs it and
                // keeps the WAV.
                File.Delete(tempWavPath);
                File.Delete(mp3Path);
                throw;
            }

            // Only the temp file is removed on success; wavPath and the new MP3 both remain.
            File.Delete(tempWavPath);
        }
        /// <summary>
        /// Returns the byte length of the WAV data chunk; the whole file is read into memory. Files
        /// shorter than 23 bytes give 0.
        /// </summary>
        public static int openWav(String filename)
        {
            int len = 0;
            int pos;
            Byte[] fileBytes = File.ReadAllBytes(filename);
            // The smallest accepted file is 23 bytes; anything shorter gives 0, which Run treats
            // as invalid.
            if (fileBytes.Length < 23) return 0;
            Byte byte16 = fileBytes[22];
            pos = 12;
            // Walks RIFF chunks from offset 12, stepping 4 bytes of ID plus 4 of little-endian
            // size plus the body, until it finds the bytes of "data" or gets within 8 bytes of the
            // end, or a chunk size takes it past the end or before the start.
            while (pos >= 0 && pos < fileBytes.Length - 8
                  && !(fileBytes[pos] == 100 && fileBytes[pos + 1] == 97 && fileBytes[pos + 2] == 116 && fileBytes[pos + 3] == 97))
            {
                pos += 4;
                // Reads the chunk size little-endian. For example, bytes 10 00 00 00 give 16, so a
                // 16-byte fmt chunk moves pos from 12 to 12+4+4+16 = 36. A high byte of 128 or
                // more overflows int to a negative value, which can push pos below 0 and end the
                // walk.
                len = fileBytes[pos] + fileBytes[pos + 1] * 256 + fileBytes[pos + 2] * 65536 + fileBytes[pos + 3] * 65536 * 256;
                pos = pos + 4 + len;
            }
            // Reset so that a walk that ran past the end returns 0 rather than the last chunk size
            // it read.
            len = 0;
            if (pos >= 0 && pos < fileBytes.Length - 8)
            {
                // Skips the four "data" ID bytes to reach that chunk's size field.
                pos += 4;
                len = fileBytes[pos] + fileBytes[pos + 1] * 256 + fileBytes[pos + 2] * 65536 + fileBytes[pos + 3] * 65536 * 256;
            }
            return len;
        }
        /// <summary>
        /// Opens the file for read/write with no sharing. Any IOException counts as locked,
        /// including FileNotFoundException, which derives from it. Other exceptions, such as
        /// UnauthorizedAccessException, are not caught and reach the caller.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            FileStream stream = null;

            try
            {
                stream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }
        /// <summary>
        /// The local queue has the same name as the field but is private to the thread. Jobs are
        /// moved into it under the lock so that AddJob is not blocked while slow conversions run.
        /// </summary>
        private static void Run(object obj)
        {
            Queue<SIPPBXWavProcessWrap> fnList = new Queue<SIPPBXWavProcessWrap>();
            SIPPBXWavWorkProcess thisClass = (SIPPBXWavWorkProcess)obj;
            while (!thisClass.isExiting)
            {
                lock (thisClass.fnList)
                {
                    while (thisClass.fnList.Count > 0)
                    {
                        fnList.Enqueue(thisClass.fnList.Dequeue());
                    }
                }
                if (fnList.Count == 0)
                {
                    Thread.Sleep(500);
                    continue;
                }
                while (fnList.Count > 0)
                {
                    SIPPBXWavProcessWrap wrap = fnList.Dequeue();
                    string fn1 = "";
                    string args = "";
                    // Each job waits 500 ms before its file is touched.
                    Thread.Sleep(500);
                    // A job whose file no longer exists is dropped without logging.
                    if (File.Exists(wrap.fn))
                    {
                        bool isLocked = IsFileLocked(wrap.fn);
                        if (isLocked)
                        {
                            thisClass.env.LOG_Trace(2, "SIPPBXWavWorkProcess " + wrap.fn + " is being used by another process. cannot convert!");
                        }
                        else
                        {
                            // Conversion is skipped only for type 1 when the name already contains
                            // ".mp3". For example, "a.mp3" with type 1 goes to the else branch
                            // below, with fn1 equal to the original name.
                            if ((wrap.type == 1 && wrap.fn.Contains(".mp3")) == false)
                            {
                                // A file whose data chunk length reads 0 is logged and dropped,
                                // and the file is kept.
                                if (openWav(wrap.fn) == 0)
                                {
                                    thisClass.env.LOG_Trace(2, "SIPPBXWavWorkProcess " + wrap.fn + " is not valid, as data trunk is 0!");
                                    continue;
                                }
                                thisClass.env.LOG_Trace(4, "SIPPBXWavWorkProcess " + wrap.fn + " " + wrap.type.ToString() + " " + wrap.encode.ToString());
                                if (wrap.type == 0)
                                {
                                    fn1 = wrap.fn;
                                }
                                else
                                {
                                    if (wrap.type == 1)
                                    {
                                        fn1 = wrap.fn.Replace(".wav", ".mp3");
                                    }
                                    else if (wrap.type == 2)
                                    {
                                        // For example, "r.wav" becomes "r_gsm.wav".
                                        fn1 = wrap.fn.Replace(".wav", "_gsm.wav");
                                    }
                                    else if (wrap.type == 3)
                                    {
                                        // No conversion branch below handles type 3, so fn1 is
                                        // only a name here. The source is deleted later only if a
                                        // file with that name already exists.
                                        fn1 = wrap.fn.Replace(".wav", ".wzp");
                                    }
                                    else
                                    {
                                        // Any other type is dropped, and the source is kept.
                                        continue;
                                    }
                                    thisClass.env.LOG_Trace(4, "SIPPBXWavWorkProcess fn1=" + fn1);
                                    try
                                    {
                                        if (!isLocked)
                                        {
                                            if (wrap.type == 1)
                                            {
                                                thisClass.Wav2MP3(wrap.fn, fn1);
                                            }
                                            else if (wrap.type == 2)
                                            {
                                                if (wrap.type == 2)
                                                {
                                                    args = "\"" + wrap.fn + "\" -g " + "\"" + fn1 + "\"";
                                                }

                                                System.Diagnostics.ProcessStartInfo psi = new ProcessStartInfo();
                                                if (wrap.type == 2)
                                                {
                                                    // sox.exe is expected in the application's startup
                                                    // folder.
                                                    psi.FileName = System.Windows.Forms.Application.StartupPath + "\\sox.exe";
                                                }
                                                psi.Arguments = args;
                                                thisClass.env.LOG_Trace(4, "SIPPBXWavWorkProcess psi.Filename=" + psi.FileName + " psi.Arguments=" + psi.Arguments);
                                                psi.WindowStyle = ProcessWindowStyle.Minimized;
                                                // When a user name is set, Process.Start requires
                                                // UseShellExecute to be false, which is why it is
                                                // set here together with the credentials.
                                                if (thisClass.UserName.Length > 0 && thisClass.Password != null)
                                                {
                                                    psi.UserName = thisClass.UserName;
                                                    psi.Password = thisClass.Password;
                                                    psi.Domain = thisClass.Domain;
                                                    psi.UseShellExecute = false;

                                                }
                                                try
                                                {
                                                    // The worker blocks until sox exits, and the exit
                                                    // code is not checked. If sox writes no output, the
                                                    // File.Exists check further down keeps the source.
                                                    Process.Start(psi).WaitForExit();

                                                }
                                                catch (Exception e)
                                                {
                                                    thisClass.env.LOG_Trace(1, "SIPPBXWavWorkProcess " + e.ToString());
                                                    // Skips encoding and deletion for this job, so the
                                                    // source stays.
                                                    continue;
                                                }

                                            }


                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Wav2MP3 failures land here; the job is skipped and the
                                        // WAV is kept.
                                        thisClass.env.LOG_Trace(1, "SIPPBXWavWorkProcess " + e.ToString());
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                fn1 = wrap.fn;
                            }

                            // Encoding reads fn1: the converted output, or the .mp3 recording
                            // itself when it skipped conversion.
                            if (wrap.encode == 1 && !isLocked)
                            {
                                // Output names by type: type 0 ".wav" becomes ".wzp", type 1
                                // ".mp3" becomes ".mzp", and type 2 "r_gsm.wav" becomes
                                // "r_gsm.wzp". The result of FileEncode is not checked before its
                                // input is deleted. These calls are outside any try, so an
                                // exception here propagates out of Run.
                                if (wrap.type == 0)
                                {
                                    string fn2 = fn1.Replace(".wav", ".wzp");

                                    GTAPIASM.GTEncode.FileEncode(fn1, fn2);
                                    // For type 0, fn1 is the original recording, so the source WAV
                                    // itself is deleted here.
                                    File.Delete(fn1);
                                    fn1 = fn2;
                                }
                                else if (wrap.type == 1)
                                {
                                    string fn2 = fn1.Replace(".mp3", ".mzp");

                                    GTAPIASM.GTEncode.FileEncode(fn1, fn2);
                                    File.Delete(fn1);
                                    fn1 = fn2;
                                }
                                else if (wrap.type == 2)
                                {
                                    string fn2 = fn1.Replace(".wav", ".wzp");

                                    GTAPIASM.GTEncode.FileEncode(fn1, fn2);
                                    File.Delete(fn1);
                                    fn1 = fn2;

                                }

                            }
                            // The source is removed only when a new output exists. For type 0
                            // without encoding fn1 equals wrap.fn, so the original is kept.
                            if (File.Exists(fn1) && fn1 != wrap.fn && !isLocked)
                            {
                                File.Delete(wrap.fn);
                            }
                        }
                   }
                }
            }
        }
    }
}
