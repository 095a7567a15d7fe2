/*
 * Builds .c4z driver packages (zip archives) from a miniserver's structure file. CreateC4Drivers
 * blocks on CreateDrivers, which turns an IP, domain or serial number into an address and has
 * MakeLoxoneCommunicator build the communicator package. It then downloads LoxAPP3.json and writes
 * one package for each light or room controller found there. Each package is made by copying a
 * template folder from the working directory into outPath, rewriting its driver.xml by XPath and
 * zipping the folder. Caught failures are not rethrown; their text is appended to the shared
 * static Info, and the caller treats an empty Info after a run as success.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.IO.Compression;

namespace LoxoneC4AutoConfig
{
    static partial class Control4DriverCreator
    {
        /// <summary>
        /// Accumulates error text across calls. It starts null, and += turns null into a string.
        /// Nothing in this class clears it, so the caller must reset it between runs.
        /// </summary>
        public static string Info { get; internal set; }

        public static string CreateC4Drivers(string strPortTLS, string strPort, string strUser, string strPassword, string strIpDomain = "", string strSrn = "", string outPath = "./Driver")
        {
            // At least one of serial or address is needed. With both empty, the error is appended
            // and returned without touching the network or the disk.
            if(strSrn == "" && strIpDomain == "")
            {
                Info += "Error, ip/domain/srn is not set";
                return Info;
            }

            try
            {
                // Runs the async work on a thread-pool thread and blocks until it ends, so this
                // call is synchronous. An exception escaping the task arrives wrapped in an
                // AggregateException, and the catch below records it.
                var task = Task.Run(async () =>
                    {
                        await CreateDrivers(strPortTLS, strPort, strUser, strPassword, strIpDomain, strSrn, outPath);
                    });
                Task.WaitAll(task);
            }
            catch (Exception ex)
            {
                Info += ex.ToString() + "\n";
                return Info;
            }

            // Returns everything accumulated so far; null or empty means no stage reported an
            // error.
            return Info;
        }

        /// <summary>
        /// Does all the network and file work. Each stage catches its own exceptions into Info, so
        /// a failed download still lets the driver stage run, against an empty object.
        /// </summary>
        private static async Task CreateDrivers(string strPortTLS, string strPort, string strUser, string strPassword, string strIpDomain, string strSrn, string outPath)
        {
            try
            {
                /////////////// IP / Domain / Serial Number Handling ///////////////
                bool bUsesIp = false;
                bool bUsesDomain = false;
                bool bUsesSrn = false;
                if (long.TryParse(strIpDomain.Replace(".", ""), out _))
                {
                    bUsesIp = true;
                }
                else if(strIpDomain != "")
                {
                    bUsesDomain = true;
                }
                else
                {
                    bUsesSrn = true;
                }

                // Stays empty if fetching or parsing fails below, and then the driver loop throws
                // on the missing "controls" key.
                JObject objLoxApp3 = new();

                if (!Directory.Exists(Path.GetFullPath(outPath)))
                {
                    Directory.CreateDirectory(Path.GetFullPath(outPath));
                }

                try
                {
                    HttpClientHandler httpHandler = new HttpClientHandler();
                    using HttpClient client = new HttpClient(httpHandler);

                    string strSrnClean = "";
                    string strLoxAPP3 = "";

                    // If user provided IP or domain, check locally if optional DNS service is provided
                    if (bUsesIp | bUsesDomain)
                    {
                        // Asks the device itself for its serial over plain HTTP on the HTTP port.
                        string strLocalSrn = await client.GetStringAsync("http://" + strIpDomain + ":" + strPort + "/jdev/cfg/api");

                        // Get Serial Number of miniserver
                        JObject objLocalSrn = JObject.Parse(strLocalSrn);
                        // LL.value holds a JSON document as a string, hence the second parse.
                        // Colons are removed and the text is lowercased, so "AA:BB:CC" becomes
                        // "aabbcc", the form used in the DNS host names below.
                        var serialNumberLoc = JObject.Parse(objLocalSrn["LL"]["value"].ToString());
                        strSrn = serialNumberLoc["snr"].ToString();
                        strSrnClean = strSrn.Replace(":", "").ToLower();
                    }
                    if (bUsesSrn)
                    {
                        strSrnClean = strSrn.Replace(":", "").ToLower();
                        // The serial is cleaned the same way and sent to the cloud DNS service to
                        // get the address registered for it.
                        string strDnsResult = await client.GetStringAsync("http://dns.loxonecloud.com/?getip&snr=" + strSrnClean + "&json=true");

                        JObject objDnsResult = JObject.Parse(strDnsResult);

                        // A missing IP field makes the indexer return null and ToString throw, so
                        // IPHTTPS is read instead.
                        try
                        {
                            strIpDomain = objDnsResult["IP"].ToString();
                        }
                        catch
                        {
                            strIpDomain = objDnsResult["IPHTTPS"].ToString();
                        }
                        
                        // The value must be host:port, and its port replaces the given TLS port.
                        // This has to happen before the next line overwrites strIpDomain with the
                        // host part. A value without a colon makes index 1 throw, which the outer
                        // catch records.
                        strPortTLS = strIpDomain.Split(':')[1];
                        strIpDomain = strIpDomain.Split(":")[0];
                    }

                    if(bUsesDomain)
                    {
                        // A domain is replaced by its first resolved address, so that the dashed
                        // form below is built from an IP.
                        IPHostEntry hostEntry = Dns.GetHostEntry(strIpDomain);

                        strIpDomain = hostEntry.AddressList[0].ToString();
                    }

                    string strIpDomainClean = strIpDomain.Replace(".", "-");

                    // If serial number is used or miniserver uses DNS service
                    if (bUsesSrn)
                    {
                        // The communicator package gets the DNS host name and the TLS port, and
                        // the structure file is then fetched over HTTPS from that same host.
                        await MakeLoxoneCommunicator(strIpDomainClean + "." + strSrnClean + ".dyndns.loxonecloud.com", strPortTLS, strPort, strUser, strPassword, strSrnClean, strIpDomainClean, true, outPath);

                        // Set authoriuzation (pribably not necesarry because there should not be authentication required)
                        byte[] authenticationBytes = Encoding.ASCII.GetBytes(strUser + ":" + strPassword);
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

                        strLoxAPP3 = await client.GetStringAsync("https://" + strUser + ":" + strPassword + "@" + strIpDomainClean + "." + strSrnClean + ".dyndns.loxonecloud.com:" + strPortTLS + "/data/LoxAPP3.json");
                    }
                    // If user is using IP or domain check locally if miniserver uses DNS service
                    else if (bUsesIp | bUsesDomain)
                    {
                        try
                        {
                            // IP and domain users still go through the DNS host when the service
                            // answers Code 200 for this serial. Any other code throws, so control
                            // drops into the catch, as it does on any network or parse failure in
                            // this block.
                            if(JObject.Parse(await client.GetStringAsync("http://dns.loxonecloud.com/?getip&snr=" + strSrnClean + "&json=true"))["Code"].ToString() == "200")
                            {
                                await MakeLoxoneCommunicator(strIpDomainClean + "." + strSrnClean + ".dyndns.loxonecloud.com", strPortTLS, strPort, strUser, strPassword, strSrnClean, strIpDomainClean, true, outPath);

                                // Set authoriuzation (pribably not necesarry because there should not be authentication required)
                                byte[] authenticationBytes = Encoding.ASCII.GetBytes(strUser + ":" + strPassword);
                                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

                                strLoxAPP3 = await client.GetStringAsync("https://" + strUser + ":" + strPassword + "@" + strIpDomainClean + "." + strSrnClean + ".dyndns.loxonecloud.com:" + strPortTLS + "/data/LoxAPP3.json");
                            }
                            else
                            {
                                // Not registered with the DNS service: connect directly
                                throw new HttpRequestException("Miniserver is not registered with the DNS service");
                            }
                        }
                        catch
                        {
                            // Everything else
                            await MakeLoxoneCommunicator(strIpDomain, strPortTLS, strPort, strUser, strPassword, strSrnClean, strIpDomainClean, false, outPath);

                            using HttpClient clientCert = new HttpClient(new HttpClientHandler
                            {
                                ClientCertificateOptions = ClientCertificateOption.Manual,
                                ServerCertificateCustomValidationCallback =
                                (httpRequestMessage, cert, certChain, policyErrors) =>
                                {
                                    // Accepts the device certificate only when validation reports
                                    // no policy errors, so a certificate that is not valid for the
                                    // address makes the request fail.
                                    return policyErrors == SslPolicyErrors.None;
                                }
                            });

                            // Set authoriuzation (pribably not necesarry because there should not be authentication required)
                            byte[] authenticationBytes = Encoding.ASCII.GetBytes(strUser + ":" + strPassword);
                            clientCert.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

                            // Fetches the structure file directly from the address and TLS port.
                            // If the DNS attempt had already run MakeLoxoneCommunicator, the call
                            // above rebuilt the communicator package with the direct address,
                            // because CreateLoxoneCommunicator replaces an existing package.
                            strLoxAPP3 = await clientCert.GetStringAsync("https://" + strIpDomain + ":" + strPortTLS + "/data/LoxAPP3.json");
                        }
                    }

                    // Whichever path ran, an empty strLoxAPP3 makes Parse throw, and the catch
                    // below records it.
                    objLoxApp3 = JObject.Parse(strLoxAPP3);
                }
                catch (Exception ex)
                {
                    Info += ex.ToString() + "\n";
                }

                // Create Light Controller V2 Drivers
                try
                {
                    // Makes working copies of both templates inside outPath. DirectoryCopy does
                    // not overwrite files, so these folders must not exist yet; the finally below
                    // removes them after every run.
                    DirectoryCopy(Path.GetFullPath("./LoxoneLightDriver"), Path.GetFullPath(outPath + "/LoxoneLightDriver"), true);
                    DirectoryCopy(Path.GetFullPath("./LoxoneIRCDriver"), Path.GetFullPath(outPath + "/LoxoneIRCDriver"), true);

                    // "controls" is an object keyed by UUID. Wrapping it in brackets gives an
                    // array holding that one object, and walking its properties yields each
                    // control's UUID as a property name.
                    var jsonControls = JArray.Parse("[" + objLoxApp3["controls"].ToString() + "]");

                    foreach (var jsonControl in jsonControls.Children<JObject>())
                    {
                        // Get properties
                        foreach (JProperty eachControl in jsonControl.Properties())
                        {
                            string strUuid = eachControl.Name;
                            // Only LightControllerV2 and IRoomControllerV2 controls produce
                            // packages; other types are skipped.
                            if (objLoxApp3["controls"][strUuid]["type"].ToString() == "LightControllerV2")
                            {
                                // Handle light controller v2
                                CreateLightControllerV2Driver(strIpDomain, strPortTLS, strUser, strPassword, objLoxApp3, strUuid, eachControl, outPath);
                            }
                            else if (objLoxApp3["controls"][strUuid]["type"].ToString() == "IRoomControllerV2")
                            {
                                CreateIRCDriver(strIpDomain, strPortTLS, strUser, strPassword, objLoxApp3, strUuid, eachControl, outPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Info += ex.ToString() + "\n";
                    // One failing control ends the loop, so controls after it get no package; the
                    // finally still runs.
                    return;
                }
                finally
                {
                    // Removes the working copies on every exit. If a copy was never created,
                    // Delete throws from the finally, and the outer catch records that.
                    Directory.Delete(Path.GetFullPath(outPath + "/LoxoneLightDriver"), true);
                    Directory.Delete(Path.GetFullPath(outPath + "/LoxoneIRCDriver"), true);
                }
            }
            catch (Exception e)
            {
                Info += e.ToString() + "\n";
            }
        }

        /// <summary>
        /// Gets the device's public key, makes a fresh session key and passes both to
        /// CreateLoxoneCommunicator. usesLoxoneDns chooses between the dashed DNS host and the
        /// plain address for the key request.
        /// </summary>
        private static async Task MakeLoxoneCommunicator(string strIpDomain, string strPortTLS, string strPort, string strUser, string strPassword, string strSrnClean, string strIpDomainClean, bool usesLoxoneDns, string outPath)
        {
            JObject objPublicKeyResponseJson = new();

            // Password may not be encrypted
            try
            {
                HttpClientHandler certHandler = new HttpClientHandler();
                // Only direct connections get the validation callback; DNS connections use the
                // handler's default validation.
                if (!usesLoxoneDns)
                {
                    // Direct connections reach the miniserver with its own device certificate, which must be valid for the address
                    certHandler.ServerCertificateCustomValidationCallback =
                    (sender, cert, chain, sslPolicyErrors) =>
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };
                }
                using HttpClient clientCert = new HttpClient(certHandler);

                // Set authoriuzation (pribably not necesarry because there should not be authentication required)
                byte[] authenticationBytes = Encoding.ASCII.GetBytes(strUser + ":" + strPassword);
                clientCert.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));

                string strPublicKeyResponse = "";

                if (usesLoxoneDns)
                {
                    strPublicKeyResponse = await clientCert.GetStringAsync("https://" + strIpDomainClean + "." + strSrnClean + ".dyndns.loxonecloud.com:" + strPortTLS + "/jdev/sys/getPublicKey");
                }
                else
                {
                    strPublicKeyResponse = await clientCert.GetStringAsync("https://" + strIpDomain + ":" + strPortTLS + "/jdev/sys/getPublicKey");
                }
                objPublicKeyResponseJson = JObject.Parse(strPublicKeyResponse);
            }
            catch (Exception e)
            {
                Info += e.ToString() + "\n";
            }

            // If the key request failed, the JObject is empty, LL is null and ToString throws
            // here. No communicator package is then written, and only Info shows it.
            try
            {
                string strPublicKey = objPublicKeyResponseJson["LL"]["value"].ToString();
                // The PEM header, footer and line breaks are removed, leaving the Base64 body that
                // EncryptSessionKey receives.
                strPublicKey = strPublicKey.Replace("-----BEGIN CERTIFICATE-----", "");
                strPublicKey = strPublicKey.Replace("-----END CERTIFICATE-----", "");
                strPublicKey = strPublicKey.Replace(Environment.NewLine, "");

                string strSessionKey = CreateSessionKey();

                string strEncryptedSessionKey = EncryptSessionKey(strSessionKey, strPublicKey);

                // strPortTLS becomes the driver's port. strIpDomain is the full DNS host when
                // usesLoxoneDns is true.
                CreateLoxoneCommunicator(strIpDomain, strPortTLS, strUser, strPassword, strSessionKey, strEncryptedSessionKey, outPath);
            }
            catch (Exception e)
            {
                Info += e.ToString() + "\n";
            }
        }

        private static void CreateLoxoneCommunicator(string strIpDomain, string strPort, string strUser, string strPassword, string sessionKey, string encryptedSessionKey, string outPath)
        {
            // The old package and any leftover working folder are removed first, because
            // ZipFile.CreateFromDirectory throws when the archive already exists and DirectoryCopy
            // does not overwrite files.
            if (File.Exists(Path.GetFullPath(outPath + "/LoxoneCommunicator.c4z")))
            {
                File.Delete(Path.GetFullPath(outPath + "/LoxoneCommunicator.c4z"));
            }
            if (Directory.Exists(Path.GetFullPath(outPath + "/LoxoneCommunicator_")))
            {
                Directory.Delete(Path.GetFullPath(outPath + "/LoxoneCommunicator_"), true);
            }

            DirectoryCopy(Path.GetFullPath("./LoxoneCommunicator"), Path.GetFullPath(outPath + "/LoxoneCommunicator_"), true);

            // A property missing from the template makes HandleXMLLC throw before the try, which
            // leaves the working folder behind; the deletions at the top of the next call clear
            // it.
            XmlDocument xml = HandleXMLLC(File.ReadAllText(Path.GetFullPath(outPath + "/LoxoneCommunicator_/driver.xml")), strIpDomain, strPort, strUser, strPassword, sessionKey, encryptedSessionKey);

            try
            {
                // Change driver XML according to needs
                StreamWriter strwrSaveChange = new StreamWriter(Path.GetFullPath(outPath + "/LoxoneCommunicator_/driver.xml"));
                xml.Save(strwrSaveChange);
                // The writer is closed before zipping, so the edited XML is flushed into the file
                // that goes into the archive.
                strwrSaveChange.Close();

                // Create C4Z-Driver in outpath
                ZipFile.CreateFromDirectory(Path.GetFullPath(outPath + "/LoxoneCommunicator_"), Path.GetFullPath(outPath + "/LoxoneCommunicator.c4z"));
            }
            catch (Exception ex)
            {
                Info += ex.ToString() + "\n";
            }
            // The working folder is deleted whether or not zipping succeeded.
            Directory.Delete(Path.GetFullPath(outPath + "/LoxoneCommunicator_"), true);
        }

        /// <summary>
        /// Writes each value into the default element of the named property. The session key must
        /// be "key:iv", and split parts 0 and 1 go to aesKey and aesIv. A property absent from the
        /// template gives a null node and a NullReferenceException.
        /// </summary>
        private static XmlDocument HandleXMLLC(string strXml, string strIpDomain, string strPort, string strUser, string strPassword, string strSessionKey, string strEncryptedSessionKey)
        {
            XmlDocument doc = new();

            doc.LoadXml(strXml);

            doc.SelectSingleNode("/devicedata/name").InnerText = "LoxoneCommunicator";
            doc.SelectSingleNode("/devicedata/config/properties/property[name='User']/default").InnerText = strUser;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='Password']/default").InnerText = strPassword;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='DomainIp']/default").InnerText = strIpDomain;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='Port']/default").InnerText = strPort;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='aesKey']/default").InnerText = strSessionKey.Split(':')[0];
            doc.SelectSingleNode("/devicedata/config/properties/property[name='aesIv']/default").InnerText = strSessionKey.Split(':')[1];
            doc.SelectSingleNode("/devicedata/config/properties/property[name='encryptedSessionKey']/default").InnerText = strEncryptedSessionKey;
            return doc;
        }

        private static void CreateLightControllerV2Driver(string strIpDomain, string strPort, string strUser, string strPassword, JObject jsonApiResponse, string strUuid, JProperty eachControl, string outPath)
        {
            // The state UUIDs for active moods and the mood list go into the driver. The room name
            // is found by looking up the control's room UUID in the rooms map.
            string strUuidActiveMood = jsonApiResponse["controls"][strUuid]["states"]["activeMoods"].ToString();
            string strUuidMoodList = jsonApiResponse["controls"][strUuid]["states"]["moodList"].ToString();
            string strNameRoom = jsonApiResponse["rooms"][jsonApiResponse["controls"][eachControl.Name]["room"].ToString()]["name"].ToString();
            string strNameLight = jsonApiResponse["controls"][strUuid]["name"].ToString();

            // For example, light "Ceiling (Main)" in room "Kitchen" gives
            // LoxoneLightDriver_Ceiling Main_Kitchen_<uuid>.c4z once the parentheses are stripped.
            // The dot before c4z survives because dots are not removed.
            string strDriverPath = "LoxoneLightDriver_" + strNameLight + "_" + strNameRoom + "_" + strUuid + ".c4z";
            strDriverPath = Control4DriverCreator.ValidatePathAndRemoveInvalidChar(strDriverPath);

            // A package with the same name is deleted first, because CreateFromDirectory will not
            // overwrite it.
            if (File.Exists(Path.GetFullPath(outPath + "/" + strDriverPath)))
            {
                File.Delete(Path.GetFullPath(outPath + "/" + strDriverPath));
            }


            // Reads the shared working copy, which still holds the previous control's edits. The
            // properties set here are rewritten on every call, so those edits get replaced.
            XmlDocument doc = HandleXMLLLC(File.ReadAllText(Path.GetFullPath(outPath + "/LoxoneLightDriver") + "/driver.xml"), strNameLight, strUuid, strNameRoom, strUuidActiveMood, strUuidMoodList);
            try
            {
                // Change driver XML according to needs
                StreamWriter strwrSaveChange = new StreamWriter(Path.GetFullPath(outPath + "/LoxoneLightDriver") + "/driver.xml");
                doc.Save(strwrSaveChange);
                strwrSaveChange.Close();

                // Create C4Z-Driver in outpath
                ZipFile.CreateFromDirectory(Path.GetFullPath(outPath + "/LoxoneLightDriver"), Path.GetFullPath(outPath + "/" + strDriverPath));
            }
            catch (Exception ex)
            {
                Info += ex.ToString() + "\n";
            }
        }

        private static XmlDocument HandleXMLLLC(string strXml, string strName, string strUuid, string strRoom, string strActiveMoods, string strMoodList)
        {
            XmlDocument doc = new();

            doc.LoadXml(strXml);

            // The driver name uses the unstripped names, so it may contain characters that the
            // file name lost.
            doc.SelectSingleNode("/devicedata/name").InnerText = "LoxoneLightDriver_" + strName + "_" + strRoom + "_" + strUuid;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='uuid']/default").InnerText = strUuid;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='activeMoods']/default").InnerText = strActiveMoods;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='moodList']/default").InnerText = strMoodList;
            return doc;
        }

        private static void CreateIRCDriver(string strIpDomain, string strPort, string strUser, string strPassword, JObject jsonApiResponse, string strUuid, JProperty eachControl, string outPath)
        {
            string strUuidTempActual = jsonApiResponse["controls"][strUuid]["states"]["tempActual"].ToString();
            string strUuidTempTarget = jsonApiResponse["controls"][strUuid]["states"]["tempTarget"].ToString();
            string strUuidComfortTemperature = jsonApiResponse["controls"][strUuid]["states"]["comfortTemperature"].ToString();
            string strNameRoom = jsonApiResponse["rooms"][jsonApiResponse["controls"][eachControl.Name]["room"].ToString()]["name"].ToString();
            // The room lookup works as in the light driver. Spaces are removed from the controller
            // name, so "Living Room" becomes "LivingRoom" in both the file name and the driver
            // name.
            string strNameIRC = jsonApiResponse["controls"][strUuid]["name"].ToString().Replace(" ", "");

            string strDriverPath = "LoxoneIRCDriver_" + strNameIRC + "_" + strNameRoom + "_" + strUuid + ".c4z";
            strDriverPath = Control4DriverCreator.ValidatePathAndRemoveInvalidChar(strDriverPath);

            if (File.Exists(Path.GetFullPath(outPath + "/" + strDriverPath)))
            {
                File.Delete(Path.GetFullPath(outPath + "/" + strDriverPath));
            }


            XmlDocument doc = HandleXMLIRC(File.ReadAllText(Path.GetFullPath(outPath + "/LoxoneIRCDriver") + "/driver.xml"), strNameIRC, strUuid, strNameRoom, strUuidTempActual, strUuidTempTarget, strUuidComfortTemperature);
            try
            {
                // Change driver
                StreamWriter strwrSaveChange = new StreamWriter(Path.GetFullPath(outPath + "/LoxoneIRCDriver") + "/driver.xml");
                doc.Save(strwrSaveChange);
                strwrSaveChange.Close();

                // Create C4Z-Driver in outpath
                ZipFile.CreateFromDirectory(Path.GetFullPath(outPath + "/LoxoneIRCDriver"), Path.GetFullPath(outPath + "/" + strDriverPath));
            }
            catch (Exception ex)
            {
                Info += ex.ToString() + "\n";
            }
        }

        private static XmlDocument HandleXMLIRC(string strXml, string strName, string strUuid, string strRoom, string strTempActual, string strTempTarget, string strComfortTemperature)
        {
            XmlDocument doc = new();

            doc.LoadXml(strXml);

            doc.SelectSingleNode("/devicedata/name").InnerText = "LoxoneIRCDriver_" + strName + "_" + strRoom + "_" + strUuid;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='uuid']/default").InnerText = strUuid;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='tempActualUuid']/default").InnerText = strTempActual;
            doc.SelectSingleNode("/devicedata/config/properties/property[name='comfortTemperatureUuid']/default").InnerText = strComfortTemperature;
            return doc;
        }

        /// <summary>
        /// Copies a tree recursively. A missing source throws DirectoryNotFoundException, and
        /// CopyTo with overwrite false throws IOException for any file already in the destination.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string tempPath = Path.Combine(destDirName, file.Name);
                file.CopyTo(tempPath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string tempPath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                }
            }
        }

        private static string CreateSessionKey()
        {
            // Each character is drawn independently from the 16 hex digits with
            // RandomNumberGenerator.GetInt32(16). Enumerable.Repeat supplies the alphabet once per
            // position. The result is 64 characters of key, a colon and 32 of IV, 97 characters in
            // all, which HandleXMLLC splits at the colon.
            string sessionKey = new string(Enumerable.Repeat("0123456789ABCDEF", 64).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            string aesIv = new string(Enumerable.Repeat("0123456789ABCDEF", 32).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            return sessionKey + ":" + aesIv;
        }

        /// <summary>
        /// Removes the listed punctuation and the platform's invalid file name characters, keeping
        /// dots, spaces, hyphens and underscores. Null or empty input returns "error" and adds a
        /// line to Info.
        /// </summary>
        public static string ValidatePathAndRemoveInvalidChar(string fileName)
        {
            if(string.IsNullOrEmpty(fileName))
            {
                Info += "Path was empty\n";
                return "error";
            }
            try
            {
                string invalidFileNameChars = "();:][}{=?`*'#+´ß!§$%&/=*':;";
                foreach (char c in invalidFileNameChars)
                {
                    fileName = fileName.Replace(c.ToString(), "");
                }

                foreach (var item in Path.GetInvalidFileNameChars())
                {
                    fileName = fileName.Replace(item.ToString(), "");
                }
                return fileName;
            }
            catch (Exception e)
            {
                Info += e.ToString() + "\n";
                return "error";
            }
        }
    }
}
