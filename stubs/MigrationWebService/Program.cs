// Stand-in of the migration web service that the client app, the Windows service and the client
// framework call (<root>CVMigration.svc/<Operation>, POST, DataContract XML both ways, the reply a
// CVWebServiceReturn), with its alive page skoaisalive.aspx and the programs' log lines
// (<root>logs/<tag>). The real server commands the client machines and is not rebuilt: this one
// answers on 127.0.0.1 from one data file (see DataFile.cs).
// Usage: mono MigrationWebService.exe <port> <data file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Newtonsoft.Json.Linq;

namespace MigrationWebService
{
    public class Program
    {
        private const string Source = "MigrationWebService";
        private const int WrongPasswordCode = 1001;
        private const int UnknownDeviceCode = 404;

        private static readonly Dictionary<string, Type> RequestTypes = new Dictionary<string, Type>
        {
            { "VerifyCommunication", typeof(CommunicationRequest) },
            { "RegisterUser", typeof(UserRegistrationRequest) },
            { "PostProfileAndStore", typeof(PostProfileAndStoreRequest) },
            { "PostComputerInventory", typeof(InventoryRequest) },
            { "PostMeasurementReport", typeof(MeasurementReportRequest) },
            { "PostMigrationUpdate", typeof(MigrationUpdateRequest) },
            { "PostIssueReport", typeof(IssueReportRequest) },
            { "PostBusinessRules", typeof(BusinessRulesRequest) },
            { "GetClientActions", typeof(GetClientActionsRequest) },
            { "GetServiceActions", typeof(GetServiceActionsRequest) },
            { "GetIoTToken", typeof(IoTTokenRequest) },
            { "ReportAction", typeof(ReportActionRequest) }
        };

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: MigrationWebService.exe <port> <data file>");
                return 1;
            }
            DataFile.Load(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Migration web service stand-in on http://127.0.0.1:{0}/ with {1}", args[0], args[1]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, args[1]);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try
                    {
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Already answered, as Mono does for a POST without a length (411).
                    }
                }
            }
        }

        private static void Handle(HttpListenerContext context, string dataPath)
        {
            string path = context.Request.Url.AbsolutePath;
            string operation = path.Substring(path.LastIndexOf('/') + 1);
            Console.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, context.Request.HttpMethod, path);
            if (operation.Equals("skoaisalive.aspx", StringComparison.OrdinalIgnoreCase))
            {
                Write(context.Response, "text/plain", Encoding.UTF8.GetBytes("alive"));
                return;
            }
            if (context.Request.HttpMethod == "POST" && path.StartsWith("/logs/"))
            {
                // A log line of a program whose LogglyInputUrl points here (JSON), kept as a post.
                var logged = DataFile.Load(dataPath);
                logged.Posts.Add(new DataFile.Posted { Operation = "Log", Time = DateTime.UtcNow, Request = JToken.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) });
                logged.Save();
                return;
            }
            Type requestType;
            if (context.Request.HttpMethod != "POST" || !path.EndsWith("/CVMigration.svc/" + operation) || !RequestTypes.TryGetValue(operation, out requestType))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var request = (RequestMessage)new DataContractSerializer(requestType).ReadObject(context.Request.InputStream);
            var data = DataFile.Load(dataPath);
            var reply = Answer(operation, request, data);
            reply.TimeStamp = DateTime.UtcNow;
            data.Save();
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(CVWebServiceReturn)).WriteObject(stream, reply);
                Write(context.Response, "text/xml", stream.ToArray());
            }
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static CVWebServiceReturn Answer(string operation, RequestMessage request, DataFile data)
        {
            switch (operation)
            {
                case "RegisterUser":
                    return Register((UserRegistrationRequest)request, data);
                case "GetClientActions":
                    var clientRequest = (GetClientActionsRequest)request;
                    return HandOut(data, "Client", clientRequest.UserToken, clientRequest.PCToken, null);
                case "GetServiceActions":
                    var serviceRequest = (GetServiceActionsRequest)request;
                    return HandOut(data, "Service", serviceRequest.UserToken, serviceRequest.PCToken, serviceRequest.MachineID);
                case "GetIoTToken":
                    return IssueIoTToken((IoTTokenRequest)request, data);
            }

            // VerifyCommunication, ReportAction and the Post* operations: what the client sent is kept.
            data.Posts.Add(new DataFile.Posted { Operation = operation, Time = DateTime.UtcNow, Request = JToken.FromObject(request) });
            string message = "Recorded " + operation;
            var report = request as ReportActionRequest;
            if (report != null && report.ActionID != WebServiceConstants.Actions.ClientReady.ID)
            {
                var done = data.Actions.FirstOrDefault(a => a.Status == "Sent" && a.Action.ActionID == report.ActionID
                    && (a.Action.pcToken == report.PCToken || a.Action.userToken == report.UserToken));
                if (done != null)
                {
                    done.Status = report.ActionStatus ?? WebServiceConstants.Actions.ActionStatus.Completed;
                    done.Reported = DateTime.UtcNow;
                    message = string.Format("Action {0} marked {1}", report.ActionID, done.Status);
                }
            }
            var communication = request as CommunicationRequest;
            var pc = communication == null ? null : data.PCs.FirstOrDefault(p => p.MachineID == communication.MachineID);
            return new CVWebServiceReturn
            {
                MessageType = WebServiceConstants.MessageType.Confirmation,
                Message = new PostCompletion(true, message),
                PCToken = pc?.PCToken ?? Guid.Empty
            };
        }

        /// <summary>
        /// Signs the user in with a password, or with "ORGKEY:" and the organisation key, and gives
        /// the PC (by MachineID) and the user their tokens; error 1000 for an unknown user and 1001
        /// for a wrong password or key, the codes the sign-in screen maps.
        /// </summary>
        private static CVWebServiceReturn Register(UserRegistrationRequest request, DataFile data)
        {
            var reply = new CVWebServiceReturn();
            bool orgKey = request.Password != null && request.Password.StartsWith("ORGKEY:");
            string secret = orgKey ? request.Password.Substring("ORGKEY:".Length).Trim() : request.Password;
            var user = data.Users.FirstOrDefault(u => string.Equals(u.UserName, request.Username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                reply.SetError(Source, WebServiceConstants.ErrorCodes.AuthenticationFailCode, "Unknown user " + request.Username, orgKey ? ErrorNames.ContactNotFound : ErrorNames.UserDoesNotExist);
                return reply;
            }
            if (string.IsNullOrEmpty(secret) || secret != (orgKey ? user.OrgKey : user.Password))
            {
                reply.SetError(Source, WrongPasswordCode, "Wrong credentials for " + request.Username, orgKey ? ErrorNames.InvalidOrgKey : ErrorNames.PasswordDoesNotMatch);
                return reply;
            }

            if (user.UserToken == Guid.Empty)
            {
                user.UserToken = Guid.NewGuid();
            }
            var pc = data.PCs.FirstOrDefault(p => p.MachineID == request.MachineID);
            if (pc == null)
            {
                pc = new DataFile.PC { MachineID = request.MachineID, PCToken = Guid.NewGuid() };
                data.PCs.Add(pc);
            }
            pc.UserName = user.UserName;
            pc.WindowsUserID = request.WindowsUserID;
            pc.AppVersion = request.AppVersion;
            pc.Registered = DateTime.UtcNow;

            reply.MessageType = WebServiceConstants.MessageType.Settings;
            reply.UserToken = user.UserToken;
            reply.PCToken = pc.PCToken;
            reply.Message = user.MigrationSettings;
            reply.IoTDeviceToken = DeviceToken(data, pc.PCToken, 100);
            return reply;
        }

        /// <summary>
        /// Hands out the pending actions of this kind queued for the user or the PC of the tokens
        /// (the service may name its PC by MachineID) and marks them Sent.
        /// </summary>
        private static CVWebServiceReturn HandOut(DataFile data, string kind, Guid userToken, Guid pcToken, string machineID)
        {
            var pc = data.PCs.FirstOrDefault(p => pcToken != Guid.Empty && p.PCToken == pcToken)
                ?? data.PCs.FirstOrDefault(p => machineID != null && p.MachineID == machineID);
            var user = data.Users.FirstOrDefault(u => userToken != Guid.Empty && u.UserToken == userToken)
                ?? data.Users.FirstOrDefault(u => pc != null && string.Equals(u.UserName, pc.UserName, StringComparison.OrdinalIgnoreCase));
            var reply = new CVWebServiceReturn { MessageType = WebServiceConstants.MessageType.Actions };
            if (pc == null && user == null)
            {
                reply.SetError(Source, UnknownDeviceCode, "No PC or user has these tokens", ErrorNames.DeviceNotFound);
                return reply;
            }
            reply.UserToken = user?.UserToken ?? Guid.Empty;
            reply.PCToken = pc?.PCToken ?? Guid.Empty;

            var actions = new ActionCollection();
            foreach (var queued in data.Actions.Where(a => a.Status == "Pending" && a.Kind == kind
                && (string.Equals(a.For, user?.UserName, StringComparison.OrdinalIgnoreCase) || string.Equals(a.For, pc?.MachineID, StringComparison.OrdinalIgnoreCase))))
            {
                queued.Status = "Sent";
                queued.Sent = DateTime.UtcNow;
                queued.Action.userToken = reply.UserToken;
                queued.Action.pcToken = reply.PCToken;
                queued.Action.ActionDescription = queued.Action.ActionDescription ?? WebServiceConstants.Actions.GetActionName(queued.Action.ActionID);
                actions.Add(queued.Action);
            }
            reply.Message = new CVActions { Actions = actions };
            return reply;
        }

        private static CVWebServiceReturn IssueIoTToken(IoTTokenRequest request, DataFile data)
        {
            var reply = new CVWebServiceReturn { MessageType = WebServiceConstants.MessageType.Confirmation };
            var pc = data.PCs.FirstOrDefault(p => p.PCToken == request.PCToken);
            if (pc == null)
            {
                reply.SetError(Source, UnknownDeviceCode, "No PC has this token", ErrorNames.DeviceNotFound);
                return reply;
            }
            reply.UserToken = request.UserToken;
            reply.PCToken = pc.PCToken;
            reply.IoTDeviceToken = DeviceToken(data, pc.PCToken, request.TimeToLiveInDays);
            return reply;
        }

        /// <summary>
        /// A device connection string for the PC on the data file's IoT hub, signed with the hub key
        /// and valid for the given number of days.
        /// </summary>
        private static string DeviceToken(DataFile data, Guid pcToken, int days)
        {
            string resource = Uri.EscapeDataString(data.IoTHub + "/devices/" + pcToken);
            long expiry = (long)(DateTime.UtcNow.AddDays(days) - new DateTime(1970, 1, 1)).TotalSeconds;
            using (var hmac = new HMACSHA256(Convert.FromBase64String(data.IoTHubKey)))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
                return string.Format("HostName={0};DeviceId={1};SharedAccessSignature=SharedAccessSignature sr={2}&sig={3}&se={4}",
                    data.IoTHub, pcToken, resource, Uri.EscapeDataString(signature), expiry);
            }
        }
    }
}
