/*
 * Checks a remote update location and, when it lists a version newer than the running application,
 * downloads and starts a separate updater executable. The public method pings the host, reads an
 * optional blacklist to decide whether this machine may update, then reads the version list and
 * acts on the first newer entry. PingTest does the reachability check, and esiste does the
 * exact-match lookup of blacklist codes.
 */
using System;
using System.Windows.Forms;
using System.Net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Net.NetworkInformation;

namespace AutoUpdate
{

    public class AutoUpdate
    {
        public AutoUpdate()
        {
        }

        /// <summary>
        /// Returns true only when a newer version was found and the updater process was started. An
        /// unreachable host, a bad version string, a failed download or the user answering No all
        /// end in the catch block and return false.
        /// </summary>
        public bool a(ref string CommandLine, string RemotePath, string ipPingTest = "", string proxyIP = "", string proxyPort = "", System.Collections.Generic.List<string> Codice = null)
        {
            Cursor.Current = Cursors.WaitCursor;
            string strUpdateAuthList, strBlackList, MyName, UpdatePath, SplittedData, strDelimiter;
            System.Collections.Generic.List<string> LoadedLst = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> MsgLst = new System.Collections.Generic.List<string>();
            // Passed unchanged to the updater as the fourth pipe-separated argument.
            strDelimiter = "&**#@!";

            string strMsg = "";
            bool blnSegnalaBlackList = false;

            if (proxyIP != "" && proxyPort != "")
            {
                // Sets the process-wide default proxy, so the WebClient below also uses it.
                // Without both values the default is cleared and requests connect directly.
                WebRequest.DefaultWebProxy = new WebProxy("http://" + proxyIP + ":" + proxyPort);
            }
            else
            {
                WebRequest.DefaultWebProxy = null;
            }

            strUpdateAuthList = "update.dat";
            strBlackList = "blacklist.dat";
            MyName = Assembly.GetEntryAssembly().GetName().Name;
            UpdatePath = RemotePath + "/";

            // When the current command line already contains a pipe, the method returns false
            // here, after the proxy is set but before any network access.
            if (Strings.InStr(Interaction.Command(), "|") > 0)
                return false;

            var retValue = false;

            try
            {
                // Fa il test della connessione all'host di aggiornamento
                var ping = new PingTest();

                // Pings the explicit test address when one is given, otherwise the remote path
                // itself.
                if (ipPingTest == "")
                {
                    if (!ping.startPingTest(RemotePath))
                        throw new Exception("Host irragiungibile");
                }
                else
                {
                    if (!ping.startPingTest(ipPingTest))
                        throw new Exception("Host irragiungibile");
                }

                //Controlla se la macchina è BlackListata
                var requestObj = new WebClient();

                //////  Gestisce la blacklist
                if (Codice != null)
                {
                    // Each blacklist line has the form code|message. The code goes to LoadedLst
                    // and the message, or an empty string, goes to MsgLst at the same index.
                    var BlackListFile = new StreamReader(requestObj.OpenRead(UpdatePath + strBlackList));
                    while (!BlackListFile.EndOfStream)
                    {
                        string lt;
                        lt = BlackListFile.ReadLine();
                        LoadedLst.Add(lt.Split('|')[0]);
                        if (lt.Split('|').Length > 1)
                            MsgLst.Add(lt.Split('|')[1]);
                        else
                            MsgLst.Add("");
                    }

                    BlackListFile.Close();

                    for (int i = 0; i < LoadedLst.Count; i++)
                    {
                        // The first blacklist code found among the caller's codes wins, and its
                        // message is kept.
                        if (esiste(LoadedLst[i], Codice))
                        {
                            blnSegnalaBlackList = true;
                            strMsg = MsgLst[i];
                            break;
                        }
                    }
                }

                //////  Gestisce la segnalazione di blacklist
                if (strMsg.ToUpper().StartsWith("AVVISA") && Strings.Split(strMsg, "~").Length > 1)
                {
                    Interaction.MsgBox(Strings.Split(strMsg, "~")[1], MsgBoxStyle.Information, "Avviso");
                }

                ////// Controlla le eventuali versioni update
                if (!blnSegnalaBlackList)
                {
                    var updateAuthFile = new StreamReader(requestObj.OpenRead(UpdatePath + strUpdateAuthList));

                    LoadedLst = new System.Collections.Generic.List<string>();
                    while (!updateAuthFile.EndOfStream)
                    {
                        LoadedLst.Add(updateAuthFile.ReadLine());
                    }
                    updateAuthFile.Close();

                    // The index starts at -1 because the do-while increments it before use. The
                    // loop ends after the last line or at the first newer version, so a later,
                    // even higher entry is never looked at.
                    int intRecRead = -1;
                    if (LoadedLst.Count != 0)
                    {
                        do
                        {
                            intRecRead += 1;
                            // Blank lines are skipped. Any other line must begin with a parsable
                            // version, or the Version constructor throws and the method returns
                            // false.
                            if (LoadedLst[intRecRead] != "")
                            {
                                SplittedData = Strings.Split(LoadedLst[intRecRead], "|")[0];
                                var CurrVersion = new Version(Application.ProductVersion);
                                var FileVersion = new Version(SplittedData);

                                // se presenta una versione superiore
                                if (FileVersion > CurrVersion)
                                {
                                    if (Strings.Split(LoadedLst[intRecRead], "|").Length >= 3 && !Conversions.ToBoolean(Strings.Split(LoadedLst[intRecRead], "|")[2]))
                                    {
                                        // nulla
                                    }
                                    else if (Interaction.MsgBox("E`disponibile un nuovo aggiornamento (Vers. " + SplittedData + "). Vuoi procedere con il download ?", MsgBoxStyle.YesNo, "Aggiormamenti automatici") == MsgBoxResult.No)
                                    {
                                        throw new Exception();
                                    }

                                    // Arguments for the updater, in order: this executable's path,
                                    // the update path, the line's second field, the delimiter, and
                                    // the original command line.
                                    string strLaunch = String.Concat(Application.ExecutablePath, "|", UpdatePath, "|", Strings.Split(LoadedLst[intRecRead], "|")[1], "|", strDelimiter, "|", Interaction.Command());
                                    requestObj.DownloadFile(RemotePath + @"\AutoUpdate.exe", Path.Combine(Application.StartupPath, "AutoUpdate.exe"));
                                    Process.Start(Path.Combine(Application.StartupPath, "AutoUpdate.exe"), strLaunch);
                                    retValue = true;
                                    break;
                                }
                            }
                        }
                        while (intRecRead < LoadedLst.Count - 1);
                    }
                }
            }
            catch (Exception)
            {
                retValue = false;
            }
            finally
            {
                // Restores the cursor whatever the outcome of the try block.
                Cursor.Current = Cursors.Default;
            }

            return retValue;
        }



        /// <summary>
        /// Uses exact, case-sensitive string equality. An empty list gives false.
        /// </summary>
        private bool esiste(string str, System.Collections.Generic.List<string> lst)
        {
            foreach (string s in lst)
            {
                if (s == str)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds one Ping instance and one set of options, reused for every test.
    /// </summary>
    public class PingTest
    {
        private Ping pingSender;
        private PingOptions PingOptions;
        private string data;
        private byte[] buffer;
        private int timeout;

        public PingTest()
        {
            pingSender = new Ping();
            PingOptions = new PingOptions();
            // A 32-byte ASCII payload with fragmentation disabled and a 300 ms timeout.
            data = "01234567890123456789012345678901";
            buffer = Encoding.ASCII.GetBytes(data);
            timeout = 300;
            PingOptions.DontFragment = true;
        }

        /// <summary>
        /// Accepts an absolute URI, a host name or an IP literal, and returns true only when a
        /// single echo reply succeeds. Resolution or ping exceptions are swallowed and give false.
        /// </summary>
        public bool startPingTest(string host)
        {
            IPAddress[] addresses;
            Uri uri;
            PingReply reply;

            // esegue il ping
            try
            {
                // For a URI, only its host part is resolved.
                addresses = Dns.GetHostAddresses(Uri.TryCreate(host, UriKind.Absolute, out uri) ? uri.DnsSafeHost : host);

                if (addresses.Length > 0)
                    host = addresses[0].ToString();

                // If resolution returned no addresses, the host is pinged only when it is already
                // an IP literal.
                if (IPAddress.TryParse(host, out _))
                {
                    reply = pingSender.Send(host, timeout, buffer, PingOptions);
                    return reply.Status == IPStatus.Success;
                }

                return false;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
