using System;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO;
using System.ComponentModel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace StartProcess.My
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
    internal class MyComputer : Microsoft.VisualBasic.Devices.Computer
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerHidden]
        public MyComputer()
        {
        }
    }

    [StandardModule]
    [System.CodeDom.Compiler.GeneratedCode("MyTemplate", "8.0.0.0")]
    [HideModuleName]
    internal sealed class MyProject
    {
        private static readonly ThreadSafeObjectProvider<MyComputer> m_ComputerObjectProvider = new ThreadSafeObjectProvider<MyComputer>();
        private static readonly ThreadSafeObjectProvider<MyApplication> m_AppObjectProvider = new ThreadSafeObjectProvider<MyApplication>();
        private static readonly ThreadSafeObjectProvider<Microsoft.VisualBasic.ApplicationServices.User> m_UserObjectProvider = new ThreadSafeObjectProvider<Microsoft.VisualBasic.ApplicationServices.User>();
        private static readonly ThreadSafeObjectProvider<MyWebServices> m_MyWebServicesObjectProvider = new ThreadSafeObjectProvider<MyWebServices>();

        [System.ComponentModel.Design.HelpKeyword("My.Computer")]
        internal static MyComputer Computer
        {
            [DebuggerHidden]
            get { return m_ComputerObjectProvider.GetInstance; }
        }

        [System.ComponentModel.Design.HelpKeyword("My.Application")]
        internal static MyApplication Application
        {
            [DebuggerHidden]
            get { return m_AppObjectProvider.GetInstance; }
        }

        [System.ComponentModel.Design.HelpKeyword("My.User")]
        internal static Microsoft.VisualBasic.ApplicationServices.User User
        {
            [DebuggerHidden]
            get { return m_UserObjectProvider.GetInstance; }
        }

        [System.ComponentModel.Design.HelpKeyword("My.WebServices")]
        internal static MyWebServices WebServices
        {
            [DebuggerHidden]
            get { return m_MyWebServicesObjectProvider.GetInstance; }
        }

        [MyGroupCollection("System.Web.Services.Protocols.SoapHttpClientProtocol", "Create__Instance__", "Dispose__Instance__", "")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal sealed class MyWebServices
        {
            [DebuggerHidden]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override bool Equals(object o)
            {
                return base.Equals(o);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            [DebuggerHidden]
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            [DebuggerHidden]
            [EditorBrowsable(EditorBrowsableState.Never)]
            internal new Type GetType()
            {
                return typeof(MyWebServices);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            [DebuggerHidden]
            public override string ToString()
            {
                return base.ToString();
            }

            [DebuggerHidden]
            private static T Create__Instance__<T>(T instance) where T : new()
            {
                if (instance == null)
                {
                    return Activator.CreateInstance<T>();
                }
                return instance;
            }

            [DebuggerHidden]
            private void Dispose__Instance__<T>(ref T instance)
            {
                instance = default(T);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            [DebuggerHidden]
            public MyWebServices()
            {
            }
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal sealed class ThreadSafeObjectProvider<T> where T : new()
        {
            [ThreadStatic]
            private static T m_ThreadStaticValue;

            internal T GetInstance
            {
                [DebuggerHidden]
                get
                {
                    if (m_ThreadStaticValue == null)
                    {
                        m_ThreadStaticValue = Activator.CreateInstance<T>();
                    }
                    return m_ThreadStaticValue;
                }
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            [DebuggerHidden]
            public ThreadSafeObjectProvider()
            {
            }
        }
    }
}

namespace StartProcess
{
    [StandardModuleAttribute()]
    internal sealed class Module1
    {
        private static string[] Arguments;
        private static string MyPath = System.Windows.Forms.Application.StartupPath + "\\";
        private static bool CheckDebug = false;

        [STAThread()]
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void Main()
        {
            Directory.CreateDirectory(MyPath + "Log");

            Arguments = Environment.GetCommandLineArgs();

            string BatchFileName = "";
            string strLine;
            StreamReader objReader;

            switch (Arguments.Length)
            {
                case 1:
                    try
                    {
                        if (Directory.Exists("C:\\Program Files (x86)"))
                        {
                            BatchFileName = Convert.ToString(My.MyProject.Computer.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\IxtaTorLink\\ASFontClient").GetValue("BatchFileName"));
                        }
                        else
                        {
                            BatchFileName = Convert.ToString(My.MyProject.Computer.Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxtaTorLink\\ASFontClient").GetValue("BatchFileName"));
                        }

                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("[Main Exception] -->" + ex.Message);
                    }
                    break;
                case 2:
                    BatchFileName = Arguments[1].Trim();
                    break;
                case 3:
                    string SourceFileName = Arguments[1].Trim();
                    string ResultFileName = Arguments[2].Trim();
                    File.Copy(SourceFileName, ResultFileName, true);
                    break;
                default:
                    return;
            }

            WriteLogFile("[Main]----路徑 (" + BatchFileName + ")----");

            if (BatchFileName.Trim() == "Debug.txt")
            {
                CheckDebug = true;
            }

            if (BatchFileName.Trim() == "" || BatchFileName == null)
            {
                WriteLogFile("BatchFileName:[" + BatchFileName + "]-->輸入錯誤!");
                return;
            }

            if (FileSystem.Dir(BatchFileName, FileAttribute.Normal) == "")
            {
                WriteLogFile("ResultFileName:[" + BatchFileName + "]-->檔案不存在");
                return;
            }

            objReader = new StreamReader(BatchFileName, Encoding.Default);

            string[] DataArray = new string[5];

            if (!objReader.EndOfStream)
            {
                while (!objReader.EndOfStream)
                {
                    strLine = objReader.ReadLine();
                    WriteLogFile("[Main]----開始執行 (" + strLine + ")----");

                    if (strLine.Trim() != "")
                    if (!strLine.StartsWith("//", StringComparison.Ordinal))
                    try
                    {
                        Array.Clear(DataArray, 0, DataArray.Length);

                        DataArray = strLine.Split(',');
                        string Datakey = DataArray[0].ToUpper();

                        if (Datakey == "URL")
                        {
                            RunURL(DataArray[1]);
                        }
                        else if (Datakey == "COPY" || Datakey == "XCOPY")
                        {
                            DataArray[1] = DataArray[1].Replace("\"", "");
                            DataArray[2] = DataArray[2].Replace("\"", "");

                            try
                            {
                                File.Copy(DataArray[1], DataArray[2], true);
                            }
                            catch (Exception ex)
                            {
                                WriteLogFile("執行【" + strLine + "】時發生錯誤：" + ex.Message);
                            }
                        }
                        else if (Datakey == "REGEDIT")
                        {
                            RunRegedit(DataArray, strLine);
                        }
                        else if (Datakey == "REGEDIT_2")
                        {
                            if (Directory.Exists("C:\\Program Files (x86)"))
                            {
                                DataArray[1] = DataArray[1].Replace("\\SOFTWARE\\", "\\SOFTWARE\\WOW6432Node\\");
                                DataArray[4] = DataArray[4].Replace("C:\\Program Files", "C:\\Program Files (x86)");
                                DataArray[4] = DataArray[4].Replace("C:\\Windows\\System32", "C:\\Windows\\SysWOW64");
                            }
                            RunRegedit(DataArray, strLine);
                        }
                        else
                        {
                            RunProcess(strLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogFile("執行【" + strLine + "】時發生錯誤：" + ex.Message);
                    }
                }

            }
            objReader.Close();

        }

        private static void RunURL(string p_BatchString)
        {
            WriteLogFile("SendURL : " + p_BatchString.Trim());
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)WebRequest.Create(p_BatchString);
                request.KeepAlive = true;
                request.Timeout = 600000000;
                request.Method = "GET";
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                int result = (int)response.StatusCode;
                response.Close();
                request.Abort();
                WriteLogFile("Response : " + result);
            }
            catch (System.Net.WebException ex)
            {
                WriteLogFile("WebExError : " + ex.Message);
            }
            catch (Exception ex)
            {
                WriteLogFile("exError : " + ex.Message);
            }
        }

        private static void RunProcess(string p_BatchString)
        {
            Process MyProcess = null;

            try
            {
                if (Strings.Len(p_BatchString.Trim()) != 0)
                {
                    WriteLogFile("[RunProcess] 開始執行 (" + p_BatchString + ")");

                    if (Information.UBound(p_BatchString.Split(','), 1) == 1)
                    {
                        MyProcess = System.Diagnostics.Process.Start(p_BatchString.Split(',')[0], p_BatchString.Split(',')[1]);
                    }
                    else
                    {
                        MyProcess = System.Diagnostics.Process.Start(p_BatchString);
                    }

                    MyProcess.WaitForExit();
                    int errCode = MyProcess.ExitCode;
                    MyProcess.Close();

                    WriteLogFile("[RunProcess] " + errCode);
                }
            }
            catch (Exception ex)
            {
                WriteLogFile("[RunProcess Exception]-->" + ex.Message);
            }
        }

            private static void RunRegedit(string[] t_DataArray, string t_BatchString)
            {
                Microsoft.Win32.RegistryValueKind regValType;

                string ValueType = t_DataArray[3].ToUpper();

                if (ValueType == "Binary".ToUpper() )
                {
                    regValType = Microsoft.Win32.RegistryValueKind.Binary;
                }
                else if (ValueType == "DWord".ToUpper())
                {
                    regValType = Microsoft.Win32.RegistryValueKind.DWord;
                }
                else if (ValueType == "ExpandString".ToUpper())
                {
                    regValType = Microsoft.Win32.RegistryValueKind.ExpandString;
                }
                else if (ValueType == "MultiString".ToUpper())
                {
                    regValType = Microsoft.Win32.RegistryValueKind.MultiString;
                }
                else if (ValueType == "QWord".ToUpper())
                {
                    regValType = Microsoft.Win32.RegistryValueKind.QWord;
                }
                else if (ValueType == "String".ToUpper())
                {
                    regValType = Microsoft.Win32.RegistryValueKind.String;
                }
                else
                {
                    regValType = Microsoft.Win32.RegistryValueKind.String;
                }

                try
                {
                    if (regValType == Microsoft.Win32.RegistryValueKind.MultiString)
                    {
                        string[] multiStringValue = File.ReadAllText(t_DataArray[4], Encoding.Default).Replace("\r", "").Split('\n');
                        My.MyProject.Computer.Registry.SetValue(t_DataArray[1], t_DataArray[2], multiStringValue, regValType);
                    }
                    else if (regValType == Microsoft.Win32.RegistryValueKind.Binary)
                    {
                        byte[] binaryValue = new byte[(t_DataArray[4].Length + 1) / 2];
                        for (int i = 0; i < binaryValue.Length; i++)
                            binaryValue[i] = Convert.ToByte(t_DataArray[4].Substring(i * 2, 2), 16);
                        My.MyProject.Computer.Registry.SetValue(t_DataArray[1], t_DataArray[2], binaryValue, regValType);
                    }
                    else
                    {
                        My.MyProject.Computer.Registry.SetValue(t_DataArray[1], t_DataArray[2], t_DataArray[4], regValType);
                    }
                }
                catch (Exception ex)
                {
                    WriteLogFile("執行【" + t_BatchString + "】時發生錯誤：" + ex.Message);
                }
            }
            private static void WriteLogFile(string LogString)
            {
                if (CheckDebug == false)
                    return;

                FileStream LogFileStream;
                string TheFileName = @"Log\Batch" + Strings.Format(DateAndTime.Now, "yyyyMMdd") + ".txt";

                try
                {
                    LogFileStream = new FileStream(MyPath + TheFileName, FileMode.Append);
                    StreamWriter log = new StreamWriter(LogFileStream, Encoding.Default);
                    log.WriteLine("[" + DateAndTime.Now + "] " + LogString);
                    log.Close();
                    LogFileStream.Close();
                }
                catch (Exception)
                {
                }

            }
        }
    }
