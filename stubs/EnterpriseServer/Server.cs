// Stand-in for the enterprise server: users, sites and patients come from server-data.json beside
// it. It checks log-ins, serves sites and patients to logged-in staff, registers meter serial
// numbers, keeps meter-to-patient assignments and validates each uploaded reading, keeping what it
// accepts and writing one line per accepted request to standard output. Routes and JSON shapes
// follow the app's RestAPI.CRACMethods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace EnterpriseServer
{
    public class User { public string UserName { get; set; } public string Password { get; set; } public int PatientId { get; set; } }
    public class Site { public int SiteID { get; set; } public string Name { get; set; } }
    public class Patient { public int PatientID { get; set; } public int SiteID { get; set; } public string FirstName { get; set; } public string LastName { get; set; } public string VisibleID { get; set; } }

    public class ServerData
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<Site> Sites { get; set; } = new List<Site>();
        public List<Patient> Patients { get; set; } = new List<Patient>();
    }

    public static class Server
    {
        public static void Main(string[] args)
        {
            Build(args, Path.Combine(AppContext.BaseDirectory, "server-data.json"), out _).Run();
        }

        public static WebApplication Build(string[] args, string dataFile, out ServerState state)
        {
            var data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataFile));
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            state = new ServerState(data);
            ServerState s = state;

            app.MapPost("/api/readings/{kind}", (string kind, JsonObject reading) => s.Reading(kind, reading));
            app.MapPost("/api/login", (JsonObject login) => s.Login(login));
            app.MapPost("/api/devices", (HttpRequest request, JsonObject device) => s.Device(Session(request), device));
            app.MapPost("/api/devices/assign", (HttpRequest request, JsonObject assign) => s.Assign(Session(request), assign));
            app.MapPost("/api/sites", (HttpRequest request) => s.Sites(Session(request)));
            app.MapPost("/api/patients", (HttpRequest request, JsonObject query) => s.Patients(Session(request), query));
            return app;
        }

        static string Session(HttpRequest request) => request.Headers["X-Session"].FirstOrDefault();
    }

    public class ServerState
    {
        readonly ServerData data;
        readonly ConcurrentDictionary<string, User> sessions = new ConcurrentDictionary<string, User>();
        readonly ConcurrentDictionary<string, int> assignments = new ConcurrentDictionary<string, int>();
        readonly ConcurrentDictionary<string, bool> devices = new ConcurrentDictionary<string, bool>();

        /// <summary>Readings accepted, by meter kind.</summary>
        public ConcurrentQueue<(string kind, JsonObject reading)> Readings { get; } = new ConcurrentQueue<(string, JsonObject)>();

        public ServerState(ServerData data) { this.data = data; }

        static object Refused(string message) => new { IsSuccess = false, Message = message };

        static void Accepted(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
        }

        static string Text(JsonObject o, string name) => o[name]?.GetValueKind() == JsonValueKind.String ? o[name].GetValue<string>() : o[name]?.ToString();

        public object Reading(string kind, JsonObject reading)
        {
            if (string.IsNullOrEmpty(Text(reading, "SerialNumber")))
                return Refused("A reading needs the meter's serial number.");
            if (string.IsNullOrEmpty(Text(reading, "CaptureDateTime")))
                return Refused("A reading needs its capture time.");
            Readings.Enqueue((kind, reading));
            Accepted("reading " + kind + " " + reading.ToJsonString());
            return new { IsSuccess = true };
        }

        public object Login(JsonObject login)
        {
            User user = data.Users.FirstOrDefault(u => u.UserName == Text(login, "UserName") && u.Password == Text(login, "Password"));
            if (user == null)
                return Refused("Wrong user name or password.");
            string session = Guid.NewGuid().ToString("N");
            sessions[session] = user;
            Patient own = data.Patients.FirstOrDefault(p => p.PatientID == user.PatientId);
            Accepted("login " + user.UserName);
            return new { IsSuccess = true, Session = session, IsPatient = own != null, PatientId = own?.PatientID ?? 0, Firstname = own?.FirstName, Lastname = own?.LastName, VisibleId = own?.VisibleID };
        }

        User Who(string session) => session != null && sessions.TryGetValue(session, out User user) ? user : null;

        /// <summary>The meter's assignment, as the asker may see it: staff see every one, a patient only their own.</summary>
        object DeviceState(User user, string serial)
        {
            int patientId = assignments.TryGetValue(serial, out int id) ? id : -1;
            Patient patient = data.Patients.FirstOrDefault(p => p.PatientID == patientId);
            if (patient == null || user == null || (user.PatientId > 0 && user.PatientId != patientId))
                return new { IsSuccess = true, PatientId = -1 };
            return new { IsSuccess = true, PatientId = patient.PatientID, Firstname = patient.FirstName, Lastname = patient.LastName, VisibleId = patient.VisibleID };
        }

        public object Device(string session, JsonObject device)
        {
            string serial = Text(device, "SerialNumber");
            if (string.IsNullOrEmpty(serial))
                return Refused("No serial number.");
            if (devices.TryAdd(serial, true))
                Accepted("device registered " + serial);
            return DeviceState(Who(session), serial);
        }

        public object Assign(string session, JsonObject assign)
        {
            User user = Who(session);
            string serial = Text(assign, "SerialNumber");
            int patientId = assign["PatientId"]?.GetValue<int>() ?? -1;
            if (user == null)
                return Refused("Log in first.");
            bool assignedToOther = assignments.TryGetValue(serial, out int current) && current != user.PatientId;
            if (user.PatientId > 0 && (assignedToOther || (patientId != user.PatientId && patientId != -1)))
                return Refused("A patient can assign meters to themselves only.");
            if (patientId > 0 && data.Patients.All(p => p.PatientID != patientId))
                return Refused("No such patient.");
            devices.TryAdd(serial, true);
            if (patientId > 0)
                assignments[serial] = patientId;
            else
                assignments.TryRemove(serial, out _);
            Accepted("device " + serial + (patientId > 0 ? " assigned to patient " + patientId : " un-assigned") + " by " + user.UserName);
            return DeviceState(user, serial);
        }

        public object Sites(string session)
        {
            User user = Who(session);
            if (user == null || user.PatientId > 0)
                return Refused("Staff only.");
            Accepted("sites for " + user.UserName);
            return new { IsSuccess = true, Sites = data.Sites };
        }

        public object Patients(string session, JsonObject query)
        {
            User user = Who(session);
            if (user == null || user.PatientId > 0)
                return Refused("Staff only.");
            int siteId = query["SiteID"]?.GetValue<int>() ?? 0;
            Accepted("patients of site " + siteId + " for " + user.UserName);
            return new { IsSuccess = true, Patients = data.Patients.Where(p => p.SiteID == siteId) };
        }
    }
}
