using System.Collections.Generic;

namespace RALNEVEX.RestAPI.CRACResponse
{
    /// <summary>Whether the server accepted a request, and why not.</summary>
    public class Response
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }

    public class IndieHealth51_1490Response : Response
    {
    }

    public class IndieHealth51_102Response : Response
    {
    }

    /// <summary>A meter and the patient it is assigned to (PatientId 0 or less: nobody).</summary>
    public class DeviceResponse : Response
    {
        public int PatientId { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string VisibleId { get; set; }
    }

    public class SitesResponse : Response
    {
        public List<SiteResponse> Sites { get; set; }

        public class SiteResponse
        {
            public int SiteID { get; set; }
            public string Name { get; set; }
        }
    }

    public class PatientsResponse : Response
    {
        public List<PatientResponse> Patients { get; set; }

        public class PatientResponse
        {
            public int PatientID { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string VisibleID { get; set; }
        }
    }

    /// <summary>The session for later calls, and for a patient their own record.</summary>
    public class LoginResponse : Response
    {
        public string Session { get; set; }
        public bool IsPatient { get; set; }
        public int PatientId { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string VisibleId { get; set; }
    }
}
