using System;
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
	/// <summary>
	/// The answer to "ws/v1/school/{id}/student": {"students":{"student":[...]}}. A page past the
	/// end is {"students":{}}, which leaves student null.
	/// </summary>
	public class PowerSchoolStudentContainer
	{
		public PowerSchoolStudents students { get; set; }
	}

	public class PowerSchoolStudents
	{
		public List<PowerSchoolStudentDetail> student { get; set; }
	}

	/// <summary>
	/// Converted to a data table in nested mode, so this class and the classes under it hold only
	/// string properties and nested classes. Columns are named by the dotted path, e.g.
	/// "name.first_name".
	/// </summary>
	public class PowerSchoolStudentDetail
	{
		public string id { get; set; }
		public string local_id { get; set; }
		public string student_username { get; set; }
		public PowerSchoolStudentName name { get; set; }
		public PowerSchoolSchoolEnrollment school_enrollment { get; set; }
		public PowerSchoolDemographics demographics { get; set; }
		public PowerSchoolContactInfo contact_info { get; set; }
	}

	public class PowerSchoolStudentName
	{
		public string first_name { get; set; }
		public string middle_name { get; set; }
		public string last_name { get; set; }
	}

	public class PowerSchoolSchoolEnrollment
	{
		public string enroll_status { get; set; }
		public string grade_level { get; set; }
		public string school_id { get; set; }
		public string entry_date { get; set; }
	}

	public class PowerSchoolDemographics
	{
		public string gender { get; set; }
		public string birth_date { get; set; }
	}

	public class PowerSchoolContactInfo
	{
		public string email { get; set; }
	}
}
