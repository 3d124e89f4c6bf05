/*
 * Acquires and releases a licence from a license server reached over TCP on a fixed port, and
 * falls back to an installer or a user dialog when no server answers. The public entry points open
 * a client through GetLicenseServerClient, whose loop tries to connect, runs a local installer at
 * most once, and then lets the UI callback supply a new address. The connected client goes to
 * AssertLicense or TryReleaseLicense, which write one encrypted command, read the encrypted base64
 * reply until the server closes the stream, and check its prefix. The dialog path fills Parameters
 * with machine details and with delegates for web count lookups and for download-and-install.
 * Shared static state holds the UI callbacks, the external token, the licence count and the cached
 * log path.
 */
using System.Runtime.InteropServices;

namespace Dorvara.Licensing
{
	/// <summary>
	/// Returned by GetUnassignedLicenseCount: OK after a parsed count, InvalidAccessToken on HTTP
	/// 400, Offline on other web errors, Unknown in every other case.
	/// </summary>
	public enum ClientStatus
	{
		OK,
		InvalidAccessToken,
		Offline,
		Unknown
	}

	public enum MessageType
	{
		Information,
		Error
	}
	public delegate void LogMessage(MessageType messageType, string message);
}

namespace Dorvara.Plugins.Authorizer
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Net.Sockets;
	using System.Threading;
	using Dorvara.Licensing;
	using Dorvara.Licensing.ClientDialog;
	using ICSharpCode.SharpZipLib.Zip;

	public static class Authorizer
	{
		/// <summary>
		/// The class allows zero characters, so Match succeeds at index 0 with the leading run of
		/// allowed characters; text starting with any other character gives an empty token.
		/// </summary>
		private static readonly Regex userRoleTokenRegex = new Regex("[A-Za-z\\d-_]*", RegexOptions.Compiled);

		public static ShowMessageBox ShowMessageBoxCallback { get; set; }
		public static ShowDialog ShowDialogCallback { get; set; }

		public static bool IsDisplayingLicenseServerMessages = true;
		/// <summary>
		/// Copied into the dialog parameters; DownloadAndInstallLicenseServer sends -1 as
		/// Unlimited.
		/// </summary>
		public static int LicensesToAssignCount = 1;

		/// <summary>
		/// When non-null, GetUserRoleToken returns this without reading the token file.
		/// </summary>
		public static string ExternalUserRoleToken = null;

		/// <summary>
		/// Null until IsLogging first runs, then either the log file path or an empty string
		/// meaning logging is off.
		/// </summary>
		static string logFilePath;

		const int SERVERPORT = 39373;

		/// <summary>
		/// ServicePointManager's callback is process-wide, so on Windows every request made through
		/// it uses ValidateServerCertificate, not only this class's requests.
		/// </summary>
		static Authorizer()
		{
			if (Platform.GetPlatform() == Platform.PlatformKind.Windows)
				System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
		}

		static string LicenseServerIpPath()
		{
			// An environment variable named from the upper-cased namespace plus _LICENSESERVERIP
			// takes precedence over the default file under LocalApplicationData.
			var value = Environment.GetEnvironmentVariable("{0}_LICENSESERVERIP".FormatInvariantCulture("Dorvara.Licensing".ToUpper()));
			if (value != null) { return value; }
			
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LicenseServerIp.txt");
		}

		/// <summary>
		/// Check for a license from the license server, displaying a dialog to the user if we can't get one.
		/// </summary>
		/// <returns>true if we should proceed, false otherwise</returns>
		public static bool ShowLicenseDialog(string ipAddress = null, bool showMessages = true)
		{
			
			Log("ShowLicenseDialog(licenseServerIp: '{0}', showMessages: '{1}')", ipAddress, showMessages);
			// A null client from a cancelled dialog is allowed by using and makes AssertLicense
			// return false.
			using (var client = GetLicenseServerClient(ipAddress, true))
				return AssertLicense(client, showMessages);
		}

		/// <summary>
		/// Check for a license from the license server, displaying a dialog to the user if we can't get one.
		/// </summary>
		/// <returns>true if we should proceed, false otherwise</returns>
		public static bool CheckLicense(bool showDialogs = true)
		{
			Log("ShowLicenseDialog(showDialogs: '{0}')", showDialogs);
			// The one flag governs both whether the connection loop may open the dialog and
			// whether AssertLicense shows messages.
			using (var client = GetLicenseServerClient(null, showDialogs))
				return AssertLicense(client, showDialogs);
		}

		internal static string GetUserRoleToken()
		{
			// Order: external token, then the token file under LocalApplicationData, then an empty
			// string when the file is absent.
			if (Authorizer.ExternalUserRoleToken != null) { return Authorizer.ExternalUserRoleToken; }

			var userRoleTokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UserRoleToken.txt");
			if (!File.Exists(userRoleTokenPath)) { return string.Empty; }

			var fileText = File.ReadAllText(userRoleTokenPath);
			var result = userRoleTokenRegex.Match(fileText);
			if (!result.Success) { return string.Empty; }

			return result.Groups[0].Value;
		}

		/// <summary>
		/// Gets the license server IP address. This is the value that we cache in LocalApplicationData.
		/// </summary>
		public static string GetLicenseServerIp(string defaultValue)
		{
			// Order: environment variable, then the whole text of the cache file used as-is, then
			// defaultValue.
			var r = Environment.GetEnvironmentVariable("{0}_LICENSESERVERIP".FormatInvariantCulture("Dorvara.Licensing".ToUpper()));
			if (r != null) { return r; }
			return File.Exists(LicenseServerIpPath()) ? File.ReadAllText(LicenseServerIpPath()) : defaultValue;
		}

		/// <summary>
		/// Sets the license server IP address. This is the value that we cache in LocalApplicationData.
		/// </summary>
		public static void SetLicenseServerIp(string value)
		{
			try
			{
				File.WriteAllText(LicenseServerIpPath(), value);
			}
			catch
			{
				// We want to fail silently, don't care if the IP is not saved or something
			}
		}

		/// <summary>
		/// Note: we use a method name that tells us where it is being called from and what it does
		/// </summary>
		// ReSharper disable InconsistentNaming
		public static bool Confront() { return CheckLicense(true); }
		// ReSharper restore InconsistentNaming

		static TcpClient GetLicenseServerClient(string licenseServerIp, bool showDialog)
		{
			TcpClient tcpClient = null;
			Log("GetLicenseServerClient(ip:{0}, showDialog:{1})", licenseServerIp, showDialog);

			var parameters = new Parameters
			{
				licenseServerAddress = licenseServerIp ?? GetLicenseServerIp("localhost"),
				licenseServerAddressOut = IntPtr.Zero
			};

			// Limits the installer to one run per call, so a server that still fails to start
			// falls through to the dialog instead of reinstalling on every pass.
			var canDownloadAndStartServer = true;

			// Connect to license server, potentially starting the server and showing the dialog
			while (true)
			{
				try
				{
					Log("Attempting to connect to '{0}'...", parameters.licenseServerAddress);
					// The constructor connects synchronously and throws SocketException when the
					// host cannot be resolved or reached.
					tcpClient = new TcpClient(parameters.licenseServerAddress, SERVERPORT);
					Log("Connection successful");
					break;
				}
				catch (SocketException exception)
				{
					Log("Connection unsuccessful: '{0}'", exception.Message);
				}

				// Only a null result from RunProcess counts as success, and only then does the
				// loop wait before reconnecting.
				if (canDownloadAndStartServer && File.Exists(LocalInstallerApplicationPath()))
				{
					canDownloadAndStartServer = false;
					var errorMessage = Platform.RunProcess(LocalInstallerApplicationPath(), "-install -silent -stop_at_first_error 1", true, true);
					Log("Finished install attempt with error message: {0}", errorMessage ?? ResourceStrings.GetString(-1181018868));
					if (errorMessage == null) { Thread.Sleep(3000); } // Wait to give the server time to initialize
					continue;
				}

				// With dialogs disallowed or no UI callback, a failed connection ends the call
				// with null, which every caller treats as no licence.
				if (!showDialog || ShowDialogCallback == null)
					return null;

				// A confirmed dialog may have replaced licenseServerAddress, so the loop retries
				// against the new address.
				if (ShowLicenseDialog(ref parameters))
					continue;

				// User cancelled
				break;
			}

			// Reached both after a connection and after a cancel; in the cancel case tcpClient is
			// still null, and the address is cached anyway before null is returned.
			Log("Caching running license server '{0}'...", parameters.licenseServerAddress);

			SetLicenseServerIp(parameters.licenseServerAddress);

			return tcpClient;
		}

		static string DecodeBase64(string theString)
		{
			// UTF8Encoding() substitutes replacement characters for invalid bytes instead of
			// throwing; invalid base64 throws FormatException, and an empty string decodes to an
			// empty string.
			UTF8Encoding encoder = new UTF8Encoding();
			Decoder utf8Decode = encoder.GetDecoder();
			byte[] toDecode = Convert.FromBase64String(theString);
			int charCount = utf8Decode.GetCharCount(toDecode, 0, toDecode.Length);
			char[] decodedChar = new char[charCount];
			utf8Decode.GetChars(toDecode, 0, toDecode.Length, decodedChar, 0);
			string result = new String(decodedChar);
			return result;
		}

		public static bool EndSession()
		{
			Log("EndSession() called...");
			// With showDialog false the loop may still run the installer once but never opens the
			// dialog.
			using (var tcpClient = GetLicenseServerClient(null, false))
				return TryReleaseLicense(tcpClient);
		}

		static bool TryReleaseLicense(TcpClient client)
		{
			Log("TryReleaseLicense(client:'{0}')", client);

			if (client == null)
				return false;

			using (var stream = client.GetStream())
			using (var writer = new StreamWriter(stream))
			{
				// The payload is END plus the current time in invariant format with colons turned
				// into hyphens, encrypted with the same resource-string parameters that
				// AssertLicense uses.
				var cryptStr = StringCipher.Encrypt("END" + DateTime.Now.ToString(CultureInfo.InvariantCulture).Replace(':', '-'),
					ResourceStrings.GetString(-1181018503), ResourceStrings.GetString(-1181018519), ResourceStrings.GetString(-1181018556), 1, ResourceStrings.GetString(-1181018545), 128);
				writer.Write(cryptStr);
				writer.Flush();

				var buffer = new byte[500];
				var incomingData = string.Empty;
				int bytes;
				try
				{
					// Reading stops only when Read returns 0, meaning the server has closed its
					// side, so the whole reply is collected before decoding; an IOException is
					// reported as failure.
					while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						incomingData += Encoding.UTF8.GetString(buffer, 0, bytes);
					}
				}
				catch (IOException)
				{
					return false;
				}

				var decrypted = StringCipher.Decrypt(DecodeBase64(incomingData),
					ResourceStrings.GetString(-1181018503), ResourceStrings.GetString(-1181018519), ResourceStrings.GetString(-1181018556), 1, ResourceStrings.GetString(-1181018545), 128);
				// Success is an ordinal prefix match of the decrypted reply against a fixed
				// resource string.
				return decrypted.StartsWith(ResourceStrings.GetString(-1181018868), StringComparison.Ordinal);
			}
		}

		/// <summary>
		/// Requests a license from the license server, showing messages and the license dialog on failure
		/// </summary>
		/// <returns>True if a license was granted</returns>
		static bool AssertLicense(TcpClient client, bool showMessages)
		{
			Log("AssertLicense(client:'{0}', showMessages:'{1}')", client, showMessages);
			if (client == null)
				return false;

			string serverResponse;

			// Disposing the writer also closes this stream; the finally block disposes it again
			// for the paths that exit early, which Stream allows.
			var stream = client.GetStream();
			try
			{
				using (var writer = new StreamWriter(stream))
				{
					//The Key needs to be kept in sync with the one in the License Server
					writer.Write(StringCipher.Encrypt("START" + DateTime.Now,
						ResourceStrings.GetString(-1181018503), ResourceStrings.GetString(-1181018519), ResourceStrings.GetString(-1181018556), 1, ResourceStrings.GetString(-1181018545), 128));
					writer.Flush();

					var buffer = new byte[500];
					var incomingData = string.Empty;
					try
					{
						int bytes;
						// As in TryReleaseLicense, the reply ends only when the server closes the
						// connection.
						while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
						{
							incomingData += Encoding.UTF8.GetString(buffer, 0, bytes);
						}
					}
					catch (IOException exception)
					{
						if (showMessages && ShowMessageBoxCallback != null)
						{
							ShowMessageBoxCallback("Could not communicate with Dorvara License Server: " + exception.Message + "\nPlease restart the license server.", "Fatal Error");
						}

						return false;
					}

					serverResponse = StringCipher.Decrypt(DecodeBase64(incomingData),
						ResourceStrings.GetString(-1181018503), ResourceStrings.GetString(-1181018519), ResourceStrings.GetString(-1181018556), 1, ResourceStrings.GetString(-1181018545), 128);
				}
			}
			finally
			{
				stream.Dispose();
			}

			if (serverResponse.StartsWith("SUCCESSFUL", StringComparison.Ordinal))
				return true;

			// Any non-success reply is a failure from here on; the remaining steps only choose
			// which UI to show.
			if (!showMessages)
				return false;

			// The current client is closed before the dialog; on confirm the method reconnects to
			// the chosen address and recurses with messages on, so repeated NO_VALID_LICENSE
			// replies reopen the dialog until the user cancels.
			if (serverResponse.StartsWith("NO_VALID_LICENSE") && ShowDialogCallback != null)
			{
				var parameters = new Parameters
				{
					licenseServerAddress = GetLicenseServerIp("localhost"),
					licenseServerAddressOut = IntPtr.Zero
				};

				client.Close();

				// On cancel, execution falls through and the reply is shown as an error message
				// below.
				if (ShowLicenseDialog(ref parameters))
				{
					using (var retriedClient = GetLicenseServerClient(parameters.licenseServerAddress, true))
						return AssertLicense(retriedClient, true);
				}
			}

			//Try parsing it
			var indexFirst = serverResponse.IndexOf("__", StringComparison.Ordinal);
			// For A__B__msg, indexFirst is 1 and the next __ is at 4, so the text from index 5,
			// _msg, is shown; with no __ the whole reply is shown.
			var indexSecond = -1;

			if (indexFirst >= 0)
			{
				var indexSecondTry = serverResponse.IndexOf("__", indexFirst + 1, StringComparison.Ordinal);
				indexSecond = (indexSecondTry >= 0 ? indexSecondTry : indexFirst) + 1;
			}

			var errorMessageParsed = indexSecond >= 0 ? serverResponse.Substring(indexSecond, serverResponse.Length - indexSecond) : serverResponse;

			if (ShowMessageBoxCallback != null)
				ShowMessageBoxCallback(ResourceStrings.GetString(-1181018187) + errorMessageParsed, ResourceStrings.GetString(-1181018199));

			return false;
		}

		static bool ShowLicenseDialog(ref Parameters parameters)
		{
			// Every field the UI needs is set on each call, so a retried dialog sees fresh machine
			// details and the current LicensesToAssignCount.
			parameters.userRoleToken = GetUserRoleToken();
			parameters.hardwareId = Platform.ComputeMachineId();
			parameters.workstationName = Environment.MachineName;
			parameters.workstationPlatform = Environment.OSVersion.ToString();
			parameters.getUnassignedLicenseCount = GetUnassignedLicenseCount;
			parameters.getAssignedLicenseToThisComputerCount = GetAssignedLicenseToThisComputerCount;
			parameters.licenseThisComputer = DownloadAndInstallLicenseServer;
			parameters.assignAndDownloadLicenseServerUrl = "https://dorvara.com/licenseServer.{0}.{1}.{2}`{3}.{4}.zip";
			parameters.licenseCount = LicensesToAssignCount;

			Log("Calling UI with parameters: '{0}'", parameters);
			// Callers check ShowDialogCallback for null before reaching here.
			if (!ShowDialogCallback(ref parameters))
				return false;

			// A non-zero pointer is read as an ANSI C string and replaces the address; this code
			// only reads that memory.
			if (parameters.licenseServerAddressOut != IntPtr.Zero)
				parameters.licenseServerAddress = Marshal.PtrToStringAnsi(parameters.licenseServerAddressOut);

			return true;
		}

		public static bool TryStopLicenseServer(LogMessage logger, ref string errorMessage)
		{
			var localInstallerApp = LocalInstallerApplicationPath();

			if (!File.Exists(localInstallerApp))
				return false;

			logger(MessageType.Information, "Sending stop command to license server...");
			// RunProcess returning null means no error throughout this class.
			return Platform.RunProcess(localInstallerApp, "-stop", true, true) == null;
		}

		public static bool TryUninstallLicenseServer(LogMessage logger, ref string errorMessage)
		{
			const string executable = "UninstallDorvaraLicenseServer.exe";
			var localInstallerApp = LocalInstallerApplicationPath();

			if (!File.Exists(localInstallerApp))
				return false;

			logger(MessageType.Information, ResourceStrings.GetString(-1181019946));
			// File.Delete does not throw for a missing file, so the first step succeeds whenever
			// nothing blocks deletion; the installer and the uninstaller run only if the delete
			// throws.
			if (TryDeleteFile(localInstallerApp))
				return true;

			var error = Platform.RunProcess(localInstallerApp, ResourceStrings.GetString(-1181019996), true, true);
			// A null result or -1 from the installer is treated as done, and deletion is retried.
			if (error == null || error == "-1")
			{
				return TryDeleteFile(localInstallerApp);
			}

			// Last resort is the separate uninstaller with /S; any text it returns is handed back
			// through errorMessage.
			var resultString = Platform.RunProcess(executable, "/S", true, true);
			if (resultString == null)
				return TryDeleteFile(localInstallerApp);

			errorMessage = resultString;
			return false;
		}

		internal static bool DownloadAndInstallLicenseServer(LogMessage logger, string userRoleToken, string hardwareId, int licenseCount)
		{
			logger(MessageType.Information, "Downloading license server...");

			var downloadDirectory = GetNonExistingDownloadDirectory();
			Directory.CreateDirectory(downloadDirectory);

			try
			{
				var zipFileName = Path.Combine(downloadDirectory, @"ZipTest.zip");
				using (var client = new System.Net.WebClient())
				{
					// The placeholders take hardware id, token, machine name, OS version and
					// count; for example, a count of 3 is sent as 3 and -1 as Unlimited.
					var downloadUrl =
						String.Format(DeveloperOnlyInjectLocalHost("https://dorvara.com/licenseServer.{0}.{1}.{2}`{3}.{4}.zip"),
							  hardwareId,
							  userRoleToken,
							  Environment.MachineName,
							  Environment.OSVersion,
							  licenseCount != -1 ? licenseCount.ToString() : "Unlimited");

					logger(MessageType.Information, "Downloading from: " + downloadUrl);
					try
					{
						client.DownloadFile(new Uri(downloadUrl), zipFileName);
					}
					catch (System.Net.WebException webException)
					{
						logger(MessageType.Error, ResourceStrings.GetString(-1181019673) + webException.Message);
						return false;
					}
				}

				if (File.Exists(zipFileName))
				{
					logger(MessageType.Information, "Unpacking...");

					{
						try
						{
							var zip = new ArchiveExtractor();
							zip.ExtractArchive(zipFileName, downloadDirectory, null);
						}
						catch (ZipException)
						{
							var zipContents = File.ReadAllText(zipFileName);
							if (zipContents.Length < 500)
							{
								logger(MessageType.Error, "Dorvara rejected licensing: " + zipContents);
							}
							else
							{
								logger(MessageType.Error, "Dorvara rejected licensing: unknown reason.");
							}
							return false;
						}
					}

					logger(MessageType.Information, "Running installer...");

					var error = Platform.RunProcess(Path.Combine(downloadDirectory, licenseServerExecutableName), @" /SILENT /SUPPRESSMSGBOXES /LOG /VERYSILENT /NORESTART", true, true);
					if (error != null)
					{
						logger(MessageType.Error, error);
						return false;
					}

					// Gives the installed server time to start before the caller reconnects.
					Thread.Sleep(3000);
				}
			}
			catch (Exception e)
			{
				logger(MessageType.Error, "Error occurred, installation could not be performed");
				logger(MessageType.Error, e.Message);
				return false;
			}
			finally
			{
				try
				{
					Directory.Delete(downloadDirectory, true);
				}
				catch (UnauthorizedAccessException)
				{
					// If something inside goes wrong, this will happen. Let's simply ignore it because leaving the folder
					// behind isn't that bad.
				}

			}

			return true;
		}

		/// <summary>
		/// Logging is switched on by an environment variable; the log file is placed in LocalApplicationData.
		/// </summary>
		static bool IsLogging()
		{
			// The decision is made once per process, so changing the environment variable later
			// has no effect.
			if (logFilePath == null)
			{
				logFilePath = Environment.GetEnvironmentVariable(ResourceStrings.GetString(-1181019481)) == ResourceStrings.GetString(-1181019516)
					? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStrings.GetString(-1181019508))
					: string.Empty;
			}

			return logFilePath.Length > 0;
		}

		static void Log(string format, params object[] args)
		{
			if (!IsLogging()) { return; }

			try
			{
				// The line format and one argument come from resource strings, with the process id
				// and the time added; any failure is swallowed so logging cannot break the licence
				// flow.
				var line = string.Format(ResourceStrings.GetString(-1181019295), Process.GetCurrentProcess().Id, DateTime.Now, ResourceStrings.GetString(-1181017177), string.Format(format, args)) + Environment.NewLine;
				File.AppendAllText(logFilePath, line);
			}
			catch
			{
			}

		}

		/// <summary>
		/// Static initializers run in textual order, so these three must stay in this order for the
		/// combined path to see both parts.
		/// </summary>
		static string licenseServerDirectoryRelative = Path.Combine("Dorvara", "Auto.Licensing", "ServerDownload");
		static string licenseServerExecutableName = "DorvaraLicenseServer.exe";
		static string licenseServerInstallerRelative = Path.Combine(licenseServerDirectoryRelative, licenseServerExecutableName);

		static string LocalInstallerApplicationPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), licenseServerInstallerRelative);
		}

		/// <summary>
		/// Any exception maps to false.
		/// </summary>
		private static bool TryDeleteFile(string localInstallerApp)
		{
			try
			{
				File.Delete(localInstallerApp);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		static string ResponseString(System.Net.WebResponse response)
		{
			var responseStream = response.GetResponseStream();
			if (responseStream == null)
				return String.Empty;
			using (var reader = new StreamReader(responseStream))
				return reader.ReadToEnd();
		}

		static string DeveloperOnlyInjectLocalHost(string url)
		{
			return url;
		}

		static ClientStatus GetUnassignedLicenseCount(string userRoleToken, LogMessage logger, out int result)
		{
			// The token is logged only when null or empty; otherwise *** is written.
			Log("GetUnassignedLicenseCount(userRoleToken:'{0}', logger:'{1}')", string.IsNullOrEmpty(userRoleToken) ? userRoleToken : "***", logger);
			result = -1;
			try
			{
				//Get the number of remaining unassigned licenses
				var request = System.Net.WebRequest.Create(DeveloperOnlyInjectLocalHost($"https://dorvara.com/rpc.aspx?func=GetUnassignedLicenseCount&t={userRoleToken}"));
				Log("Sending request {0}...", request.RequestUri.GetLeftPart(UriPartial.Path));

				using (var response = (System.Net.HttpWebResponse)request.GetResponse())
				{
					// When the body does not parse, TryParse leaves result at 0, not -1, and the
					// method goes on to return Unknown.
					if (response.StatusCode == System.Net.HttpStatusCode.OK
						&& int.TryParse(ResponseString(response), out result))
					{
						Log(" Got a result!");
						return ClientStatus.OK;
					}

					Log(" Got an unhandled response!");
					logger(MessageType.Error, string.Format("ERROR {0}: {1} ", response.StatusCode, ResponseString(response)));
				}
			}
			catch (System.Net.WebException e)
			{
				var webResponse = e.Response as System.Net.HttpWebResponse;
				// HTTP 400 means a network path exists but the token was refused; every other
				// WebException is reported as offline.
				if (webResponse != null && webResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
				{
					// Internet is on, but the license token is invalid
					Log(ResourceStrings.GetString(-1181021145));
					logger(MessageType.Error, "Cannot access Dorvara Licensing database, does your license token match the one shown in your Dorvara account?");
					return ClientStatus.InvalidAccessToken;
				}

				// Internet is off
				Log(ResourceStrings.GetString(-1181020854), e.Message);
				logger(MessageType.Information, "Cannot access dorvara.com, are you online?");
				return ClientStatus.Offline;
			}
			catch (Exception e)
			{
				Log(ResourceStrings.GetString(-1181020854), e.Message);
				logger(MessageType.Information, e.Message);
			}

			// Reached after a non-OK or unparsable response, or after a non-web exception.
			Log(" IMPOSSIBLE TO REACH ME!?");
			return ClientStatus.Unknown;
		}

		static int GetAssignedLicenseToThisComputerCount(string userRoleToken, string hardwareId, LogMessage logger)
		{
			// Returns the parsed count, -1 when the request fails, or 0 when a 200 body does not
			// parse, because TryParse resets result.
			var result = -1;
			//Get the number of assigned licenses to this computer
			var url = DeveloperOnlyInjectLocalHost($"https://dorvara.com/rpc.aspx?func=GetAssignedLicenseCount&t={ userRoleToken }&h={ hardwareId }");

			try
			{
				var request = System.Net.WebRequest.Create(url);

				using (var response = (System.Net.HttpWebResponse)request.GetResponse())
				{
					if (response.StatusCode == System.Net.HttpStatusCode.OK
						&& int.TryParse(ResponseString(response), out result))
						return result;
					else
						logger(MessageType.Error, string.Format("ERROR {0}: {1} ", response.StatusCode, ResponseString(response)));
				}
			}
			catch (System.Net.WebException e)
			{
				var webResponse = e.Response as System.Net.HttpWebResponse;
				if (webResponse != null && webResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
				{
					logger(MessageType.Error, ResourceStrings.GetString(-1181020550));
					logger(MessageType.Error, ResourceStrings.GetString(-1181020651));
				}
				else
				{
					logger(MessageType.Information, "Cannot access dorvara.com, are you online?");
				}
			}
			catch (Exception e)
			{
				logger(MessageType.Information, e.Message);
			}

			return result;
		}

		static string GetNonExistingDownloadDirectory()
		{
			// Always the same fixed folder; CreateDirectory succeeds when it already exists, and
			// DownloadAndInstallLicenseServer deletes it afterwards.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
								 licenseServerDirectoryRelative,
								 @"Downloads");
		}

		/// <summary>
		/// Checking all certificate errors which are not related to revocation flags. The revocation flags are checked separately.
		/// Revocation status unknown is tolerated, this a fail open scenario. A user may not have Internet connection or access to blocked firewall.
		/// </summary>
		static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			var result = true;

			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
			{
				return true;
			}

			// Any error other than a chain error, such as a name mismatch, rejects at once.
			if ((sslPolicyErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
			{
				return false;
			}

			// Each status other than RevocationStatusUnknown triggers an online rebuild over the
			// whole chain with a one-minute fetch limit; if any rebuild fails, the certificate is
			// rejected.
			foreach (var status in chain.ChainStatus)
			{
				if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown)
				{
					chain.ChainPolicy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.EntireChain;
					chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
					chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
					chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreEndRevocationUnknown
						| System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
						| System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreCtlSignerRevocationUnknown
						| System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreRootRevocationUnknown;
					if (!chain.Build((System.Security.Cryptography.X509Certificates.X509Certificate2)cert))
					{
						result = false;
					}
				}
			}
			return result;
		}
	}

}
