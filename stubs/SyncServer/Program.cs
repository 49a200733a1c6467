// Stand-in for the account and sync web services: both on http://localhost:53540, state in a JSON file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SyncRestClient;
using SyncRestClient.Models;

namespace SyncServer
{
    public class Failure : Exception
    {
        public HttpStatusCode Status { get; private set; }
        public object Body { get; private set; }

        public Failure(HttpStatusCode status, object body)
        {
            Status = status;
            Body = body;
        }
    }

    public partial class Server
    {
        private readonly string _statePath;
        private readonly string _filesDir;
        private readonly State _state;

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono SyncServer.exe STATE.json   (files are served from the folder files/ beside it)");
                Environment.Exit(2);
            }
            new Server(args[0]).Run("http://localhost:53540/");
        }

        public Server(string statePath)
        {
            _statePath = Path.GetFullPath(statePath);
            _filesDir = Path.Combine(Path.GetDirectoryName(_statePath), "files");
            _state = State.Load(_statePath);
        }

        private void Run(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + ", state in " + _statePath);
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            byte[] bytes;
            try
            {
                object answer = Answer(request, request.Url.GetLeftPart(UriPartial.Authority));
                bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, Formatting.None, State.Json));
                response.ContentType = answer is byte[] ? "application/octet-stream" : "application/json";
            }
            catch (Exception ex)
            {
                var failure = ex as Failure ?? new Failure(HttpStatusCode.InternalServerError, new SyncErrorModel(SyncErrorCode.InternalError, ex.Message));
                response.StatusCode = (int)failure.Status;
                response.ContentType = "application/json";
                bytes = Encoding.UTF8.GetBytes(failure.Body == null ? "" : JsonConvert.SerializeObject(failure.Body, Formatting.None, State.Json));
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, response.StatusCode);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private void Save()
        {
            _state.Save(_statePath);
        }

        private Account Authenticate(HttpListenerRequest request, bool required)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                if (!required)
                {
                    return null;
                }
                throw Unauthorized(AuthFailureModel.ReasonCodeEnum.GeneralError, "Please sign in.");
            }
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            var account = _state.Accounts.FirstOrDefault(a => string.Equals(a.Username, pair[0], StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                throw Unauthorized(AuthFailureModel.ReasonCodeEnum.IncorrectUsername, "No account has that user name.");
            }
            if (pair.Length < 2 || account.Password != pair[1])
            {
                throw Unauthorized(AuthFailureModel.ReasonCodeEnum.IncorrectPassword, "The password is wrong.");
            }
            return account;
        }

        private static Failure Unauthorized(AuthFailureModel.ReasonCodeEnum reason, string message)
        {
            return new Failure(HttpStatusCode.Unauthorized, new AuthFailureModel
            {
                DisplayMessage = message,
                ReasonCode = reason,
                ActionCode = AuthFailureModel.ActionCodeEnum.ShowLogin
            });
        }

        private static Failure SyncFailure(SyncErrorCode code, string description)
        {
            var status = code == SyncErrorCode.UnknownDeviceError ? HttpStatusCode.BadRequest : HttpStatusCode.Forbidden;
            return new Failure(status, new SyncErrorModel(code, description));
        }

        private Device FindDevice(string imei)
        {
            long number;
            var device = long.TryParse(imei, out number) ? _state.Devices.FirstOrDefault(d => d.Imei == number) : null;
            if (device == null)
            {
                throw SyncFailure(SyncErrorCode.UnknownDeviceError, "No device has IMEI '" + imei + "'.");
            }
            return device;
        }

        /// <summary>
        /// The caller must be signed in and must own the device; with ownerOnly false a device that
        /// belongs to no one is let through too, and then account is null.
        /// </summary>
        private Device CheckDevice(HttpListenerRequest request, string imei, bool ownerOnly, out Account account)
        {
            var caller = Authenticate(request, true);
            var device = FindDevice(imei);
            if (device.Owner == null && ownerOnly)
            {
                throw SyncFailure(SyncErrorCode.UnassignedDeviceError, "Device " + imei + " is not assigned to any account.");
            }
            if (device.Owner != null && !string.Equals(device.Owner, caller.Username, StringComparison.OrdinalIgnoreCase))
            {
                throw SyncFailure(SyncErrorCode.UnOwnedDeviceError, "Device " + imei + " belongs to another account.");
            }
            account = device.Owner == null ? null : caller;
            return device;
        }

        private Account Owner(HttpListenerRequest request, string imei, out Device device)
        {
            Account account;
            device = CheckDevice(request, imei, true, out account);
            return account;
        }

        private string FilePath(string name)
        {
            return Path.Combine(_filesDir, Path.GetFileName(name));
        }

        private static string FileUrl(string baseUrl, string name)
        {
            return baseUrl + "/files/" + Uri.EscapeDataString(name);
        }

        private string Md5(string name)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(FilePath(name)))).Replace("-", "").ToLower();
            }
        }
    }
}
