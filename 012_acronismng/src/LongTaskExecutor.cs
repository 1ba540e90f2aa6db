/*
 * Runs an external backup tool through the system shell on a worker thread and turns the text
 * progress bars it prints into one progress value and an error message that other threads poll.
 * Start launches ExecProcedure, which reads standard output line by line, counts '#' and '.' in
 * each bracketed bar, advances a step whenever a bar restarts from empty, and passes the counts to
 * CalcProgressValue. The worker and the polling properties share the progress, step and error
 * fields without locking. Cancel only sets a flag that the read loop checks between lines.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using psacommon;
using System.Management;
using System.Threading;
using psa.scheduler;

namespace acronismng
{
    /// <summary>
    /// Класс запускает exe-шник, получает информацию о его работе - ошибку и прогресс.
    /// </summary>
    public class LongTaskExecutor
    {
        public const int MAX_PROGRESS = 100;                

        private int m_progressValue;
        private string m_error;
        /// <summary>
        /// Count of bar restarts seen so far; step 0 is treated as preparation, so progress stays
        /// at zero until the first restart.
        /// </summary>
        private int m_step;
        private int m_partitionsCount;
        private Thread m_execThread = null;
        /// <summary>
        /// Last real progress value adopted by ProgressValue, which adds elapsed minutes on top of
        /// it.
        /// </summary>
        private int m_progressValueBase;
        private bool m_cancel;

        private string m_progressMsg = "";

        private DateTime m_stepStartTime = DateTime.Now;
        /// <summary>
        /// With m_stepsOver these make the step count the partition count plus one, and steps
        /// before this one add nothing to progress.
        /// </summary>
        private int m_firstProcessingStep = 1;
        private int m_stepsOver = 1;
        private int m_maxSteps = 1;
        private float m_maxStepProgress = 100;
        private int m_progressMax = 100;

        private string m_execPath = "";
        
        private string m_args = "";

        private DateTime m_progressValueStartTime = DateTime.Now;
        
        /// <param name="progressMax">Максимальное значение для прогресса (действие завершено)</param>
        /// <param name="partitionsCount">Количество разделов в бэкапе</param>
        /// <param name="execPath">Путь к exe-шнику</param>
        /// <param name="args">Параметры командной строки</param>
        public LongTaskExecutor(int progressMax, int partitionsCount, string execPath,  string args)
        {
            m_progressMax = progressMax;
            m_partitionsCount = partitionsCount;
            m_execPath = execPath;
            m_args = args;
        }

        public void Start()
        {
            // A foreground thread, so the process does not exit while the tool is still being
            // read.
            m_execThread = new Thread(this.ExecProcedure);
            m_execThread.IsBackground = false;
            m_execThread.Start();
        }

        public void Wait()
        {
        }

        public void Release()
        {
        }

        private void ExecProcedure()
        {
            try
            {
                string comspecPath = Environment.GetEnvironmentVariable("COMSPEC");

                if (comspecPath == null || comspecPath.Length == 0)
                {
                    comspecPath = "cmd.exe";
                }

                // cmd strips the outer pair of quotes after /c, leaving the quoted exe path
                // followed by the escaped arguments.
                string execArgs = "/c \"\"" + m_execPath + "\" " + ExecUtils.escapeCmdLine(m_args) + "\"";
                // Where there is no cmd.exe (Unix), /bin/sh -c runs the command line, as in ExecUtils.
                if (System.IO.Path.DirectorySeparatorChar == '/')
                {
                    comspecPath = "/bin/sh";
                    execArgs = psaobsolete.ShellCommand.Arguments(psaobsolete.ShellCommand.Script(m_execPath, m_args));
                }

                Process proc = new Process();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.FileName = comspecPath;
                proc.StartInfo.Arguments = execArgs;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                // Standard error is read on a separate task, so that it cannot fill up and block
                // the tool while its progress is read from standard output.
                System.Threading.Tasks.Task<string> procErrTask = proc.StandardError.ReadToEndAsync();

                // Matches a bar such as "[###.....]": the done group captures the run of '#' and
                // notdone the run of '.' after it.
                Regex reg = new Regex(@"\.*?\[.*?(?<done>#*).*?(?<notdone>\.*).*?\].*?");


                MatchCollection matches = null;
                
                m_step = 0;
                int doneCount = 0;
                int notdoneCount = 0;


                m_progressMsg = "Creating backup";

                m_stepStartTime = DateTime.Now;
                m_maxSteps = m_partitionsCount + m_stepsOver;
                // Integer division: 100 with 3 partitions gives maxSteps 4 and 100 / 3 = 33 per
                // step. With 0 partitions the divisor is zero, the division throws, and the catch
                // below stores that message as the error.
                m_maxStepProgress = m_progressMax / (m_maxSteps - m_firstProcessingStep);

                while (true)
                {
                    // Checked only between lines, because ReadLine blocks; the flag is cleared so
                    // standard input is closed just once.
                    if (m_cancel)
                    {
                        proc.StandardInput.Close();
                        m_cancel = false;
                    }


                    string tmp = GetOutLine(proc);

                    if (tmp == null)
                    {
                        // A null line means output has ended; ExitCode is read once the process
                        // has exited.
                        proc.WaitForExit();
                        if (proc.ExitCode == 0)
                        {
                            break;
                        }
                        else
                        {
                            // Error text reaches the caller only on a failed exit.
                            string procErr = procErrTask.Result;
                            if (procErr == null || procErr.Trim() == "")
                            {
                                procErr = String.Format("Error code {0}", proc.ExitCode);
                            }
                            throw new ApplicationException(procErr);
                        }

                    }

                    tmp = tmp.Trim();

                    if (tmp == "")
                        continue;

                    
                    matches = reg.Matches(tmp);

                    if (matches.Count > 0)
                    {
                        foreach (Match m in matches)
                        {
                            if (m.Groups["done"].Success && m.Groups["notdone"].Success)
                            {
                                int prevDoneCount = doneCount;
                                doneCount = m.Groups["done"].Value.Length;
                                notdoneCount = m.Groups["notdone"].Value.Length;

                                // Bars with neither '#' nor '.' carry no progress and would divide
                                // by zero in CalcProgressValue.
                                if (!(doneCount == 0 && notdoneCount == 0))
                                {
                                    // A bar that drops back to no '#' after showing some means the
                                    // tool began its next step, such as the next partition.
                                    if (doneCount == 0 && prevDoneCount > 0)
                                    {
                                        m_step++;
                                        m_stepStartTime = DateTime.Now;
                                    }

                                    CalcProgressValue(doneCount, notdoneCount);
                                }

                            }
                        }
                    }


                }

            }

            catch (Exception ex)
            {
                // Every failure, including a non-zero exit, ends here, so ErrorMsg is set and the
                // thread then finishes.
                m_error = ex.Message.Trim();
            }

        }

        private string GetOutLine(Process proc)
        {
            proc.StandardOutput.BaseStream.Flush();

            // Blocks until a full line arrives; returns null once the tool closes its output.
            return proc.StandardOutput.ReadLine();
        }

        

        private void CalcProgressValue(int done, int notdone)
        {
            // Example: progressMax 100, 3 partitions, done 5, notdone 15 gives 100 * 0.25 / 3 =
            // 8.33; at step 2 this adds (2 - 1) * 33, and the ceiling gives 42.
            float stepValue = m_progressMax * ((float)done / (float)(done + notdone)) / (m_maxSteps - m_firstProcessingStep);

            if (m_step >= m_firstProcessingStep)
            {
                m_progressValue = (int)Math.Ceiling(stepValue + (m_step - m_firstProcessingStep) * m_maxStepProgress);
            }
            else
            {
                m_progressValue = 0;
            }

            // Holds the value below the maximum, so completion is signalled only by the thread
            // ending, not by progress reaching progressMax.
            if (m_progressValue >= m_progressMax)
            {
                m_progressValue = m_progressMax - 1;
            }
            else if (m_progressValue < 0)
            {
                m_progressValue = 0;
            }
        }

        /// <summary>
        /// False before Start as well as after the run ends, so callers poll it only after calling
        /// Start.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (m_execThread == null)
                    return false;

                return m_execThread.IsAlive;
            }
        }

        public bool IsError
        {
            get
            {
                // Only the catch in ExecProcedure sets m_error, so this stays false during a run
                // and after a successful one.
                return m_error != null;
            }
        }

        public string ErrorMsg
        {
            get
            {
                return m_error;
            }
        }

        public int ProgressValue
        {
            get
            {
                // Minutes is the minutes part of the elapsed span, counting 0 to 59 and restarting
                // each hour.
                int plusVal = (DateTime.Now - m_progressValueStartTime).Minutes;

                // Adds one point per minute while real progress stalls. Example: base 40, 3
                // minutes elapsed: real 42 still shows 43, while real 45 resets the base to 45 and
                // the clock to now.
                if (m_progressValue > m_progressValueBase + plusVal)
                {
                    m_progressValueBase = m_progressValue;
                    m_progressValueStartTime = DateTime.Now;
                    plusVal = 0;
                }

                // Capped like CalcProgressValue, so the added minutes cannot reach the maximum
                // either.
                return Math.Min(m_progressValueBase + plusVal, m_progressMax - 1);
            }
        }

        public string ProgressMsg
        {
            get
            {
                return m_progressMsg;
            }
        }
        /// <summary>
        /// Takes effect when the read loop next gets a line, which then closes the tool's standard
        /// input.
        /// </summary>
        public void Cancel()
        {
            m_cancel = true;
        }
    }

}
