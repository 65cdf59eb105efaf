using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml; // XmlReader, XmlWriter, XmlDocument, etc
using System.Net;
using System.Text.RegularExpressions;


/*
 * Program that simulates the communication with host
 */
/// <summary>
/// 
/// programa que se comunica con la extension Chrome que permite el acceso al uso del certificado en el navegador.
/// Esta es una aplicacion de consola que recibe y envia por stream standard de entrada / salida.
/// Recibe un comando en formato json y actualiza la aplicacion (Applet) que accede al certificado y responde con la salida del mismo en formato json
/// </summary>
/// 
namespace ChromeWrapper
{
    /// <summary>
    /// 
    /// programa que se comunica con la extension Chrome que permite el acceso al uso del certificado en el navegador.
    /// Esta es una aplicacion de consola que recibe y envia por stream standard de entrada / salida.
    /// Recibe un comando en formato json y actualiza la aplicacion (Applet) que accede al certificado y responde con la salida del mismo en formato json
    /// </summary>
    /// <param name="args">
    ///	1) comando (toda la entrada)
    /// </param>
    class Program
    {
        /// <summary>
        /// Compared with the remote version file in autoUpdate and returned by getVersion.
        /// </summary>
        private static int version = 22; //cambiar aqui y en el csproj la version
        private static string localPath = "";
        
        private static string hostInstallerUrl = "http://www.updates.example/instalador/"; //PRODUCCION
        private static string installer = "HostInstallerSilent.exe";
        private static string remoteVersionFile = "HostVersion.txt";
        private static string jnlp = "rapplet.jnlp";
        private static string rapplet = "rapplet.jar";
        private static string wrapperClass = "com.welnenia.ra.chrome.Wrapper";

        private static string logfile = "";
        private static string netOutput = null;

        #region Entrada / Salida standard

        /// <summary>
        /// 
        /// Lee comando por la entrada standard
        /// </summary>
        /// <returns>
        ///
        /// Cadena con el comando en formato json
        /// </returns>
        private static string OpenStandardStreamIn()
        {
            errorLog("OpenStandardStreamIn: in");
            Stream stdin = Console.OpenStandardInput();
            int length = 0;
            byte[] bytes = new byte[4];
            // The message starts with a 4-byte length in native byte order, as the Chrome native
            // messaging protocol requires. On little-endian Windows, bytes 10 00 00 00 give a
            // length of 16.
            stdin.Read(bytes, 0, bytes.Length);
            length = System.BitConverter.ToInt32(bytes, 0);

            byte[] message = new byte[length];
            for (int i = 0; i < length; i++)
            {
                message[i] = (byte)stdin.ReadByte();
            }
            string input = System.Text.Encoding.UTF8.GetString(message);
            errorLog("OpenStandardStreamIn: out");
            return input;
        }

        /// <summary>
        /// 
        /// Escribe respuesta por la salida standard
        /// </summary>
        private static void OpenStandardStreamOut(String stringData)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(stringData);
            int dataLength = bytes.Length;
            Stream stdout = Console.OpenStandardOutput();
            // The length goes out as 4 bytes, lowest byte first, before the UTF-8 body. For 300
            // bytes this writes 2C 01 00 00. The browser uses this prefix to frame the message.
            stdout.WriteByte((byte)((dataLength >> 0) & 0xFF));
            stdout.WriteByte((byte)((dataLength >> 8) & 0xFF));
            stdout.WriteByte((byte)((dataLength >> 16) & 0xFF));
            stdout.WriteByte((byte)((dataLength >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
        }
        #endregion





        #region Mantenimiento Applet

        /// <summary>
        /// Comprueba si dos ficheros són idénticos o no (siguiendo método 1º hilo en)
        /// http://www.codeproject.com/csharp/masterapp.aspx?
        /// </summary>
        /// <param name="file1"></param>
        /// <param name="file2"></param>
        /// <returns>true si són iguales o false si no.</returns>
        private static Boolean FileCompare(string file1, string file2)
        {
            // Identical path strings skip opening the files. Both streams below are opened for
            // read/write with read-only sharing, so opening the same path twice would fail.
            if (file1 == file2)
            {
                return true;
            }

            int file1byte;
            int file2byte;
            FileStream fileHandle1 = new FileStream(file1, FileMode.Open);
            FileStream fileHandle2 = new FileStream(file2, FileMode.Open);

            // Compara el tamaño de ambos ficheros
            if (fileHandle1.Length != fileHandle2.Length)
            {
                fileHandle1.Close();
                fileHandle2.Close();
                return false;
            }

            // Prepara los 'endOfFile' que nos indican el final de los ficheros
            do
            {
                // Lee un byte de cada fichero
                file1byte = fileHandle1.ReadByte();
                file2byte = fileHandle2.ReadByte();
            }
            while ((file1byte == file2byte) && (file1byte != -1));

            // Cierra ambos ficheros y devuelve el resultado de la comparación
            fileHandle1.Close();
            fileHandle2.Close();
            return ((file1byte - file2byte) == 0);
        }

        /// <summary>
        /// 
        /// Descarga el applet, buscando el jnlp en la url proporcionada.En este método descargamos el jnlp y parseamos el archivo XML que contiene.
        /// Tambien hacemos el cambio de nombre del applet por rapplet, por problemas con los bloqueadores.
        /// </summary>
        private static int DownloadApplet(string appletURL)
        {
            errorLog("\tDownloadApplet: ini ");
            string jarFile = "";
            string mainJar = rapplet;
            try
            {

                string appletURLDownload = "";
                Boolean hayQueDescargarJars = false;

                // Creamos el directorio para almacenar los Applet, si no esta creado
                Directory.CreateDirectory(localPath + "lib");

                WebClient myWebClient = new WebClient();

                // Llamamos a la aplet para que descargue el jnlp				  
                errorLog("\tDownloadApplet: check if " + localPath + jnlp + " exists");
                // The previous jnlp is kept aside only to compare against the new one. Jars are
                // downloaded again only when the jnlp is missing or has changed. Missing jars with
                // an unchanged jnlp are not fetched.
                if (File.Exists(localPath + jnlp))
                {
                    errorLog("\tDownloadApplet: jnlp exists, downloading new jnlp");
                    File.Delete(localPath + "rapplet_old.jnlp");
                    File.Move(localPath + jnlp, localPath + "rapplet_old.jnlp");
                    myWebClient.DownloadFile(appletURL + jnlp, localPath + jnlp);
                    errorLog("\tDownloadApplet: comparing jnlps");
                    if (!FileCompare(localPath + jnlp, localPath + "rapplet_old.jnlp"))
                    {
                        errorLog("\tDownloadApplet: different jnlps");
                        hayQueDescargarJars = true;
                    }
                    File.Delete(localPath + "rapplet_old.jnlp");
                }
                else
                {
                    errorLog("\tDownloadApplet: download new jnlp ");
                    myWebClient.DownloadFile(appletURL + jnlp, localPath + jnlp);
                    hayQueDescargarJars = true;

                }

                if (hayQueDescargarJars)
                {
                    errorLog("\tDownloadApplet: Download applet");
                    List<string> jars = new List<string>();
                    string jnlpText = File.ReadAllText(localPath + jnlp);

                    errorLog("\tDownloadApplet: searching jars to download");
                    using (var reader = XmlReader.Create(new StringReader(jnlpText)))
                    {
                        while (reader.ReadToFollowing("jar"))
                        {
                            // Only the last path segment of href is used. For example "lib/a.jar"
                            // becomes "a.jar". A jar element without href throws, and the catch
                            // below deletes the jnlp.
                            string[] splittedJarHref = reader.GetAttribute("href").Split(new[] { "/" }, StringSplitOptions.None);

                            jarFile = splittedJarHref[splittedJarHref.Length - 1];
                            //no existe alguna forma de eliminar esto del xml con la libreria la que mas parsea bien el jnlp
                            if (reader.GetAttribute("main") != "true") //el main no es en el directorio lib
                            {
                                jars.Add(jarFile);
                            }
                            else
                            {
                                mainJar = jarFile;
                            }
                            errorLog("\tDownloadApplet: jar " + jarFile);
                        }

                        
                    }
                    errorLog("\tDownloadApplet: Downloading jars");
                    // Eliminamos los JAR en la ruta (pudiera ser que se actualizara alguna libreria, por lo que tendriamos dos, el nuevo y el anterior
                    File.Delete(localPath + rapplet);
                    // The main jar is always saved as rapplet.jar, whatever its remote name,
                    // because the Java classpath points at that file. If no jar is marked main,
                    // rapplet.jar itself is downloaded.
                    myWebClient.DownloadFile(appletURL + mainJar, localPath + rapplet); // rapplet.jar main class

                    // Non-main jars are fetched from the "lib/" subpath and saved under the local
                    // lib folder.
                    appletURLDownload = appletURL + "lib/";
                    foreach (var item in jars)
                    {
                        File.Delete(localPath + "lib\\" + item); // Eliminamos los JAR en la ruta (pudiera ser que se actualizara alguna libreria, por lo que tendriamos dos, el nuevo y el anterior
                        myWebClient.DownloadFile(appletURLDownload + item, localPath + "lib\\" + item);
                    }
                }
                }
            catch (Exception err)
            {
                errorLog("\tDownloadApplet: Exception " + err.Message);
                File.Delete(localPath + jnlp); // sin el jnlp, la siguiente ejecución vuelve a descargar los jars
                return 0;
            }
            errorLog("\tDownloadApplet: out");
            return 1;
        }

        #endregion

        #region Ejecutar JAR

        private static bool IsWinVistaOrHigher()
        {
            OperatingSystem OS = Environment.OSVersion;
            return (OS.Platform == PlatformID.Win32NT) && (OS.Version.Major >= 6);
        }

        private static string findJava(string programFiles) {
            List<string> types = new List<string>();
                        /* aqui agregamos las posibilidades de java a usar para buscar*/
            types.Add("Java");
            types.Add("Amazon Corretto");

            foreach (string type in types)
            {
                string path = findJavaType(programFiles, type);
                if (!String.IsNullOrEmpty(path) && !path.Equals("error"))
                {
                    return path;
                }
            }
            return null;
        }

        private static string findJavaType(string programFiles, string type)
        {
            string path ="";
            string output;
            // A recursive bare listing gives one full java.exe path per line. The last line not
            // containing "System" wins. Lines still end in '\r' after splitting on '\n', so the
            // result is trimmed at the end.
            string cmd = "dir java.exe /s/b";
            errorLog("\tfindJava: ini");
            errorLog("\tfindJava: " + cmd);
            try
            {
                string searchFolder = programFiles + "/" + type;
                errorLog("\tfindJava: searching in " + searchFolder);
                ProcessStartInfo psi;
                psi = new ProcessStartInfo("cmd", "/c " + cmd)
                {
                    WorkingDirectory = searchFolder,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = false
                };
                Process proceso = Process.Start(psi);

                using (System.IO.StreamReader sr = proceso.StandardOutput)
                {
                    output = sr.ReadToEnd();
                    errorLog("\tfindJava: " + output );
                }

                using (StreamReader err = proceso.StandardError)
                {
                    string errOut = err.ReadToEnd();
                    errorLog("\tfindJava: error:" + errOut);
                }

                errorLog("\tfindJava: parse paths");
                string[] result = output.Split('\n');

                foreach (string s in result)
                {
                    errorLog("\tfindJava: " + s);
                    /*Discarding empty strings and system folders*/
                    if (!s.Equals("") && !s.Contains("System"))
                    {
                        errorLog("\tfindJava: found \r\n");
                        path = s;
                    }
                }
                errorLog("\tfindJava: " + path);

                proceso.Close();
            }
            catch (Exception err)
            {
                errorLog("\tfindJava: " + err.Message);
                // "error" is a sentinel that callers check for alongside null or empty.
                return "error";
            }
            path = path.Trim();
            errorLog("\tfindJava: out");
            return path;
        }

        /// <summary>
        /// Builds the Java command line with the JSON as one quoted argument. Each double quote is
        /// escaped and any backslashes right before it are doubled, so the Windows argument parser
        /// gives Java the original text. For example `{"a":"b\"c"}` is passed as
        /// `{\"a\":\"b\\\"c\"}`.
        /// </summary>
        static string executeJavaCmd(string input)
        {
            errorLog("\texecuteJavaCmd: ini");

            // Preparamos el comando que acompaña al executable 
            // para pasarle el nombre, lo que le llega por la entrada standard que es el comando en formato json
            // el puerto y true o false si no hay applet de Castellano
            string javaParams = " -cp \"" + localPath + rapplet + "\" " + wrapperClass + " \"" + Regex.Replace(input, @"(\\*)""", @"$1$1\""") + "\""; // el json va entre comillas como un solo argumento

            // Preparamos las variables para controlar el momento en el que acaba el proceso
            Process proceso;

            // Lanzamos el proceso y esperamos que acabe     
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            string java = findJava(programFiles);

            // If no Java is found under ProgramFiles, the 32-bit ProgramFiles folder is searched
            // next.
            if ((String.IsNullOrEmpty(java)) || java.Equals("error"))
            {
                // si no se encuentra, buscamos en ProgramFiles(x86)
                programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                java = findJava(programFiles);
            }
            if ((!String.IsNullOrEmpty(java)) && !java.Equals("error"))
            { 
                try
                {

                    // Creamos el proceso para autosacarnos de la ejecución si se quedará bloqueado, ya que el proceso debe ejecutarse y terminar con el método ExitProcess del launcher
                    proceso = new Process();
                    proceso.StartInfo.FileName = java;
                    proceso.StartInfo.Arguments = javaParams;
                    proceso.StartInfo.UseShellExecute = false;
                    proceso.StartInfo.RedirectStandardOutput = true;
                    proceso.OutputDataReceived += new DataReceivedEventHandler(NetOutputDataHandler); //this needed to capture the output of the shell
                    // netOutput is static and shared with the handler. It is reset before each
                    // launch so a run with no output returns an empty string, which then fails the
                    // JSON check in Main.
                    netOutput = "";
                    proceso.StartInfo.RedirectStandardError = true;
                    proceso.ErrorDataReceived += new DataReceivedEventHandler(NetErrorDataHandler);	//this needed to capture the output of the shell

                    errorLog("\texecuteJavaCmd: "+ java + " " +  javaParams);
                    proceso.Start();
                    // Both redirected streams are read asynchronously after Start, so the child
                    // cannot block on a full stdout or stderr pipe while we wait for it to exit.
                    proceso.BeginOutputReadLine();	//this needed to capture the output of the shell
                    proceso.BeginErrorReadLine();	//this needed to capture the output of the shell
                    // The no-timeout WaitForExit also waits for the asynchronous stdout and stderr
                    // handlers to finish, so netOutput is complete when it is read below.
                    proceso.WaitForExit();

                    errorLog("\texecuteJavaCmd: output: " + netOutput);
                    proceso.Close();

                    return netOutput; 
                }
                catch (System.Exception ex)
                {
                    errorLog(ex.Message);
                    // The fixed error replies start with "{" and end with "}", so they pass the
                    // JSON check in Main unchanged.
                    return "{\"error\":{\"error\":\"error java\"}, \"message\":\"error\"}";
                }
            } else {
                return "{\"error\":{\"error\":\"java_not_found\"}, \"message\":\"error\"}";
        }
        }
        /// <summary>
        /// Keeps only the last non-empty line the Java process writes to stdout, so the wrapper's
        /// JSON reply must be its final output line. Earlier lines are dropped.
        /// </summary>
        static void NetOutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                netOutput = outLine.Data;
            }
        }
        static void NetErrorDataHandler(object sendingProcess, DataReceivedEventArgs errLine)
        {
            if (!String.IsNullOrEmpty(errLine.Data))
            {
                errorLog(errLine.Data);
            }
        }
        #endregion

        /// <summary>
        /// Retornamos al GECKO el numero de version
        ///  esto es para que decida qué versión se descarga
        /// </summary>
        /// <returns>{"version":"22"}</returns>
        static String getVersion()
        {
            // The number is sent as a string, for example {"version":"22"}.
            return "{\"version\":\""+ version + "\"}";
        }

        #region Autoactualización

        /// <summary>
        /// Descarga el instalador de la app Host y si hay una version mas nueva solicita
        /// la instalacion a Windows y ejecuta el que se ha descargado
        /// </summary>
        static void autoUpdate()
        {
            errorLog("\tautoUpdate: ini");
            try
            {
                errorLog("\tautoUpdate: delete "+ localPath + remoteVersionFile);
                File.Delete(localPath + remoteVersionFile);
                WebClient myWebClient = new WebClient();
                errorLog("\tautoUpdate: Download remoteVersionFile " + hostInstallerUrl + remoteVersionFile);
                myWebClient.DownloadFile(hostInstallerUrl + remoteVersionFile, localPath + remoteVersionFile);

                // Only the first line of the remote file is read, as an integer. A value such as
                // 23 is greater than 22 and triggers the installer. A non-numeric or empty file
                // throws and is caught, so no update happens.
                int remoteVersion = Convert.ToInt32(File.ReadAllLines(localPath + remoteVersionFile)[0]);
                errorLog("\tautoUpdate: compare versions  " + remoteVersion + ">" + version);
                if (remoteVersion > version)
                {
                    errorLog("\tautoUpdate: Download installer ");
                    Directory.CreateDirectory(localPath);
                    myWebClient.DownloadFile(hostInstallerUrl + installer, localPath + installer);

                    errorLog("\tautoUpdate: Execute installer ");
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(localPath + installer)
                    {
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Normal,
                        UseShellExecute = true
                    };
                    Process.Start(processStartInfo);
                }
            }
            catch (Exception err)
            {
                errorLog("\tautoUpdate: Exception " + err.Message);
            }

            errorLog("\tautoUpdate: out ");
        }
        #endregion        

        #region Debug

        /// <summary>
        /// Permite escribir trazas en un fichero de texto.
        /// </summary>
        /// <param name="error">Cadena con el texto del error a escribir</param>
        static void errorLog(String error)
        {
            try
            {
                Process currentProc = Process.GetCurrentProcess();
                error = "[" + currentProc.Id + "] " + error; 
                // AppendAllText creates the file if needed. Any failure is ignored so logging
                // never stops a request.
                File.AppendAllText(logfile, error + "\r\n");
            } catch(Exception) {
                // do nothing, nothing to do
            }
        }

        static void deleteErrorLog() {
            try {
                // The log is recreated once its creation time is more than 7 days old. The
                // creation time is set explicitly so the next age check counts from now; Windows
                // can otherwise carry over the old creation time to a file recreated under the
                // same name.
                DateTime dt_created = File.GetCreationTime(logfile);
                DateTime dt_LastWeek = DateTime.Today.AddDays(-7);
                 // Only We issue this command if the logfile has been created more than a week ago
                if (dt_created.CompareTo(dt_LastWeek) < 0) { 
                    File.Delete(logfile);
                    File.AppendAllText(logfile, "\r\n" );
                    File.SetCreationTimeUtc(logfile, DateTime.UtcNow);
                }
            } catch (Exception) {
                // do nothing, nothing to do
            }
        }
        #endregion

        static void Main(string[] args)
        {
            string output = "";
            // BaseDirectory ends with a separator, and every path here is built by plain
            // concatenation that relies on it.
            localPath =  AppDomain.CurrentDomain.BaseDirectory; // Ojo que tenga esta barra al final
            logfile = localPath+"/wrapper.log";
            deleteErrorLog();
           
            errorLog("Main: ini");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; //necesario por si no esta por defecto

            // The named mutex serializes every host process on the machine. Only one at a time
            // updates, downloads into the shared folder and runs Java. WaitOne with no timeout
            // blocks until the other instance releases it.
            Mutex mutex = new Mutex(false, "chromewrapper");
            errorLog("Main: wait mutex");
            if (mutex.WaitOne())
            {
                errorLog("Main: wait finish");
            
                errorLog("Main: autoupdate");
                // The update check runs before stdin is read. The installer is started but not
                // awaited, so this request is still handled by the running version.
                autoUpdate();


                // Recoge la entrada standard
                errorLog("Main: openinput");
                String input = OpenStandardStreamIn();
                errorLog("input: " + input);
                // Si se recibe el comando nos quedamos con a url y descargamos la aplet
                if (input.Contains("getVersion"))
                {
                    errorLog("Main: getVersion");
                    output = getVersion();
                }
                else
                {
                    errorLog("Main: call Java");
                    // Ej : http://localhost/rapplet/

                    //Recortamos la url del comando para descargar el applet de ese servidor
                    errorLog("Main: get AppletUrl");
                    string[] splittedPostmessage = input.Split(new[] { "appletURL" }, StringSplitOptions.None);
                    string[] splittedappleturl = splittedPostmessage[splittedPostmessage.Length - 1].Split(new[] { "http" }, StringSplitOptions.None);
                    string appletUrlWithTrailing = splittedappleturl.Length > 1 ? "http" + splittedappleturl[1] : ""; // sin url no hay applet que descargar
                    string appletUrl = appletUrlWithTrailing.Split(new[] { "\"" }, StringSplitOptions.None)[0]  ; // puede llegar trailing characters

                    // Lanza la funcion que descarga el applet y parsea el xml jnlp

                    errorLog("Main: Download Applet");
                    // With no URL, the download is skipped and Java runs with whatever jars are
                    // already on disk.
                    if (appletUrl.Length > 0)
                    {
                        DownloadApplet(appletUrl);
                    }

                    // Ejecución del jar con la entrada standard mencionada anteriormente
                    errorLog("Main: execute Java");
                    output = executeJavaCmd(input);

                    // -> se se quiere verificar que no ha salido nada por consola que no sea el json de respuesta (trapear excepciones, salidas de consola, etc)
                    if (!isValidJSON(output))
                    {
                        output = "{\"error\":{\"error\":\"invalid_response\"}, \"message\":\"error\"}";
                    }
                } 
                // The mutex is released before the reply is written, so the next instance can
                // start while this one answers.
                mutex.ReleaseMutex();
            }
            errorLog("Main: output: " + output);
            // Finalmente se responde al GECKO
            OpenStandardStreamOut(output);
        }

        /// <summary>
        /// Comprueba que el String empiece por "{" o por "[" (objeto JSON (empieza por "{") o array JSON (empieza por "["))
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        private static bool isValidJSON(String strInput)
        {
            // Only the first and last characters are checked. Any stray text printed before or
            // after the reply makes it invalid.
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || (strInput.StartsWith("[") && strInput.EndsWith("]")))
            {
                return true;
            }
            // else:
            return false;
        }
    }
}
