/*
 * Declares the callback signatures and the Parameters struct that pass between the licence code
 * and a host's dialog, plus constant function names and format strings for the licence server's
 * remote calls. A ShowDialog callback gets Parameters by ref, so what it writes to the struct
 * reaches its caller. Through the three delegate fields in Parameters, the dialog can invoke
 * whatever counting and assigning functions the caller placed there.
 */
namespace Dorvara.Licensing.ClientDialog
{
	/// <summary>
	/// Taken by ref because a struct passed by value would give the callback a copy, and any field
	/// it sets, such as licenseServerAddressOut, would be lost.
	/// </summary>
	public delegate bool ShowDialog(ref Parameters parameters);

	public delegate void ShowMessageBox(string message, string title);

	public delegate int GetAssignedLicenseToThisComputerCount(string userRoleToken, string hardwareId, LogMessage logger);

	/// <summary>
	/// The count comes back through the out parameter and the return value is a ClientStatus; out
	/// requires the implementation to assign result on every normal return.
	/// </summary>
	public delegate ClientStatus GetUnassignedLicenseCount(string userRoleToken, LogMessage logger, out int result);

	public delegate bool LicenseThisComputer(LogMessage logger, string userRoleToken, string hardwareId, int licenseCount);

	/// <summary>
	/// What the licence dialog is given and gives back; a native dialog fills licenseServerAddressOut.
	/// </summary>
	public struct Parameters
	{
		public string licenseServerAddress;
		/// <summary>
		/// Held as a raw pointer rather than a string, so the managed side sees no text here until
		/// it reads the memory the dialog filled.
		/// </summary>
		public System.IntPtr licenseServerAddressOut;
		public string userRoleToken;
		public string hardwareId;
		public string workstationName;
		public string workstationPlatform;
		public GetUnassignedLicenseCount getUnassignedLicenseCount;
		public GetAssignedLicenseToThisComputerCount getAssignedLicenseToThisComputerCount;
		public LicenseThisComputer licenseThisComputer;
		public string assignAndDownloadLicenseServerUrl;
		public int licenseCount;
	}
}

namespace Dorvara.Web.Applications.Dorvara
{
	public static class Definitions
	{
		/// <summary> “https://dorvara.com/” </summary>
		public const string DorvaraUrl = "https://dorvara.com/";
		/// <summary>
		/// Ends with func= so one of the function name constants below can be appended directly, as
		/// the full URLs further down show.
		/// </summary>
		public const string DorvaraRpcUrl = "https://dorvara.com/rpc.aspx?func=";

		/// <summary> “AssignLicense” </summary>
		public const string AssignLicenseFunctionName = "AssignLicense";

		/// <summary> “ReleaseLicense” </summary>
		public const string ReleaseLicenseFunctionName = "ReleaseLicense";

		/// <summary> “GetUserRoleDownloadStatus”  </summary>
		public const string GetUserRoleDownloadStatusFunctionName = "GetUserRoleDownloadStatus";

		/// <summary> “CanUseLicenseManager” </summary>
		public const string CanUseLicenseManagerFunctionName = "CanUseLicenseManager";

		/// <summary> “GetAssignedLicenseCount” </summary>
		public const string GetAssignedLicenseCountFunctionName = "GetAssignedLicenseCount";

		/// <summary> “GetUnassignedLicenseCount” </summary>
		public const string GetUnassignedLicenseCountFunctionName = "GetUnassignedLicenseCount";

		/// <summary> “GetProjectVersion” </summary>
		public const string GetProjectVersionFunctionName = "GetProjectVersion";

		/// <summary> “GetLicensingHash” </summary>
		public const string GetLicensingHashFunctionName = "GetLicensingHash";

		/// <summary>
		/// A composite format string: each {n} must get an argument, or string.Format throws
		/// FormatException. Values are inserted as given, so any that need URL escaping must be
		/// escaped first.
		/// </summary>
		public const string AssignLicenseUrl = "https://dorvara.com/rpc.aspx?func=AssignLicense&u={0}&p={1}&r={2}&w={3}";
		
		/// <summary>
		/// The same call as AssignLicenseUrl, but with two arguments: t gets {0} and w gets {1}, in
		/// place of the four.
		/// </summary>
		public const string AssignLicenseWithTokenUrl = "https://dorvara.com/rpc.aspx?func=AssignLicense&t={0}&w={1}";

		/// <summary> "https://dorvara.com/licenseServer.{0}.{1}.{2}`{3}.{4}.zip” </summary>
		public const string AssignAndDownloadLicenseServerUrl = "https://dorvara.com/licenseServer.{0}.{1}.{2}`{3}.{4}.zip";

		/// <summary> “https://dorvara.com/licenseServer.{0}.zip” </summary>
		public const string DownloadLicenseServerUrl = "https://dorvara.com/licenseServer.{0}.zip";

		/// <summary> "https://dorvara.com/rpc.aspx?func=GetUnassignedLicenseCount&t={0}""</summary>
		public const string GetUnassignedLicenseCountUrl = "https://dorvara.com/rpc.aspx?func=GetUnassignedLicenseCount&t={0}";

		/// <summary>
		/// Two placeholders: t gets {0} and h gets {1}.
		/// </summary>
		public const string GetAssignedLicenseCountUrl = "https://dorvara.com/rpc.aspx?func=GetAssignedLicenseCount&t={0}&h={1}";

		public const string ReleaseLicenseUrl = "https://dorvara.com/rpc.aspx?func=ReleaseLicense&u={0}&p={1}&r={2}&w={3}";

		/// <summary>
		/// Mirrors AssignLicenseWithTokenUrl, with ReleaseLicense as the function.
		/// </summary>
		public const string ReleaseLicenseWithTokenUrl = "https://dorvara.com/rpc.aspx?func=ReleaseLicense&t={0}&w={1}";
	}
}
