/*
 * Signs a user in or up against a licence server over JSON, keeps the granted licence as a small
 * JSON file, and checks that file on later starts. Every server call goes through Send, and Text
 * turns each answer field into a string or null. AuthenticateOnline writes the file and then hands
 * over to GetCurrentLicense, so a fresh login passes the same machine and expiry checks as a
 * stored one. GetMachineId ties the stored licence to this computer, and Logout deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Dorridor.Utilities
{
    /// <summary>
    /// Result of a login or of reading the stored licence; GetCurrentLicense sets IsValid to true
    /// only when none of its checks set ErrorMessage.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string ExpiryDate { get; set; }
        public string PackageName { get; set; }
        public string MachineId { get; set; }
        /// <summary>
        /// Stays null when no licence file exists, so an invalid result can come without any
        /// message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Answer to a registration; the bank fields become empty strings when the server leaves them
    /// out, so a form can show them as they are.
    /// </summary>
    public class RegisterResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string BankName { get; set; }
        public string BankAccount { get; set; }
        public string BankAccountName { get; set; }
        public string Amount { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// HasUpdate is set only when both the server's version and the current one parse; otherwise
    /// ErrorMessage holds the exception text.
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; }
        public string UpdateNotes { get; set; }
        public string DownloadUrl { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Talks to the licence server (JSON over HTTP) and keeps the licence it grants in a file under
    /// the user's application data. The server's address is read from DORRIDOR_LICENSE_SERVER.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Returned for any exception from the call, including an answer that is not JSON, not only
        /// for network failures.
        /// </summary>
        private const string UnreachableMessage = "Không thể kết nối tới máy chủ bản quyền. Vui lòng kiểm tra kết nối mạng.";

        /// <summary>
        /// Read on each access, so a changed variable takes effect without a restart; trailing
        /// slashes are trimmed so that a route joins with a single slash.
        /// </summary>
        private static string ServerUrl => (Environment.GetEnvironmentVariable("DORRIDOR_LICENSE_SERVER") ?? "https://www.product-site.example/api").TrimEnd('/');

        private static string LicensePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorridor", "license.json");

        public static LicenseInfo AuthenticateOnline(string email, string password)
        {
            Dictionary<string, object> answer;
            try
            {
                answer = Send("login", new Dictionary<string, object> { ["email"] = email, ["password"] = password, ["machineId"] = GetMachineId() });
            }
            catch (Exception)
            {
                return new LicenseInfo { IsValid = false, ErrorMessage = UnreachableMessage };
            }

            // Only a JSON boolean true counts; a missing key or a string such as "true" is treated
            // as a failure.
            if (!(answer.TryGetValue("success", out object ok) && ok is bool success && success))
            {
                return new LicenseInfo { IsValid = false, ErrorMessage = Text(answer, "message") ?? "Xác thực thất bại." };
            }

            // The password is not kept; the email and machine id fall back to the values sent when
            // the server omits them.
            var license = new Dictionary<string, object>
            {
                ["email"] = Text(answer, "email") ?? email,
                ["userName"] = Text(answer, "userName"),
                ["expiryDate"] = Text(answer, "expiryDate"),
                ["packageName"] = Text(answer, "packageName"),
                ["machineId"] = Text(answer, "machineId") ?? GetMachineId()
            };
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            // Overwrites any licence stored earlier.
            File.WriteAllText(LicensePath, new JavaScriptSerializer().Serialize(license));
            // Re-reads the file just written, so a server answer with a past expiry date or
            // another machine's id still ends as an invalid licence.
            return GetCurrentLicense();
        }

        public static RegisterResult RegisterOnline(string email, string password, string name)
        {
            try
            {
                var answer = Send("register", new Dictionary<string, object> { ["email"] = email, ["password"] = password, ["name"] = name, ["machineId"] = GetMachineId() });
                return new RegisterResult
                {
                    Success = answer.TryGetValue("success", out object ok) && ok is bool success && success,
                    Message = Text(answer, "message") ?? "Đăng ký thất bại.",
                    BankName = Text(answer, "bankName") ?? "",
                    BankAccount = Text(answer, "bankAccount") ?? "",
                    BankAccountName = Text(answer, "bankAccountName") ?? "",
                    Amount = Text(answer, "amount") ?? "",
                    Content = Text(answer, "content") ?? ""
                };
            }
            catch (Exception)
            {
                return new RegisterResult { Success = false, Message = UnreachableMessage };
            }
        }

        /// <summary>
        /// The kept licence counts only on the machine it was granted for and until its expiry date.
        /// </summary>
        public static LicenseInfo GetCurrentLicense()
        {
            if (!File.Exists(LicensePath)) return new LicenseInfo { IsValid = false };

            Dictionary<string, object> data;
            try
            {
                data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(LicensePath));
            }
            catch (Exception)
            {
                return new LicenseInfo { IsValid = false, ErrorMessage = "Không đọc được thông tin bản quyền đã lưu." };
            }

            var license = new LicenseInfo
            {
                Email = Text(data, "email"),
                UserName = Text(data, "userName"),
                ExpiryDate = Text(data, "expiryDate"),
                PackageName = Text(data, "packageName"),
                MachineId = Text(data, "machineId")
            };

            // Compared with the id computed now, so renaming the computer or changing its
            // processor count makes a stored licence invalid.
            if (license.MachineId != GetMachineId())
            {
                license.ErrorMessage = "Bản quyền này không dành cho máy tính hiện tại.";
            }
            else if (!DateTime.TryParse(license.ExpiryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiry) || expiry.Date < DateTime.Today)
            {
                // Reached both for a past date and for a missing or unparsable one; an expiry date
                // equal to today still counts as valid.
                license.ErrorMessage = $"Bản quyền đã hết hạn ({license.ExpiryDate}). Vui lòng gia hạn.";
            }
            license.IsValid = license.ErrorMessage == null;
            return license;
        }

        public static void Logout()
        {
            if (File.Exists(LicensePath)) File.Delete(LicensePath);
        }

        public static string GetMachineId()
        {
            // Only these three values feed the id; Platform gives the enum name, for example
            // Win32NT.
            string source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}";
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                string hex = string.Concat(hash.Take(8).Select(b => b.ToString("X2")));
                // The first 8 hash bytes give 16 upper-case hex digits, split into four groups of
                // four joined by dashes, in the form XXXX-XXXX-XXXX-XXXX.
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        public static UpdateInfo CheckForUpdates(string currentVersion)
        {
            try
            {
                // A null body makes Send issue a GET.
                var answer = Send("update", null);
                string latest = Text(answer, "latestVersion");
                // Version compares numerically part by part, so 1.10 is newer than 1.9 and an
                // equal version gives false; a missing or malformed latestVersion makes the
                // constructor throw, and the catch below turns that into ErrorMessage.
                return new UpdateInfo
                {
                    LatestVersion = latest,
                    UpdateNotes = Text(answer, "notes") ?? "",
                    DownloadUrl = Text(answer, "downloadUrl") ?? "",
                    HasUpdate = new Version(latest) > new Version(currentVersion)
                };
            }
            catch (Exception ex)
            {
                return new UpdateInfo { ErrorMessage = ex.Message };
            }
        }

        // Posts the body as JSON (or gets, without a body) and reads the JSON answer, also from a
        // refusal such as 401 when the server sends one.
        private static Dictionary<string, object> Send(string route, Dictionary<string, object> body)
        {
            var request = (HttpWebRequest)WebRequest.Create($"{ServerUrl}/{route}");
            // The 15000 ms limit covers opening the request stream and getting the response; a
            // timeout arrives as a WebException without a response and goes to the caller.
            request.Timeout = 15000;
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }

            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status still carries the server's JSON message, so it is read like
                // a success; failures with no response are rethrown.
                response = ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // A JSON null deserializes to null and becomes an empty dictionary, so callers can
                // look up keys without a null check.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            }
        }

        private static string Text(Dictionary<string, object> data, string key)
        {
            // The invariant culture writes numbers such as an amount of 1.5 with a dot whatever
            // the user's locale.
            return data.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }
    }
}
