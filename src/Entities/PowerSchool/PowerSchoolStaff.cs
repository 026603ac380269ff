using System;
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
	/// <summary>
	/// The answer to "ws/v1/school/{id}/staff": {"staffs":{"staff":[...]}}. A page past the end is
	/// {"staffs":{}}, which leaves staff null.
	/// </summary>
	public class PowerSchoolStaffContainer
	{
		public PowerSchoolStaffs staffs { get; set; }
	}

	public class PowerSchoolStaffs
	{
		public List<PowerSchoolStaffDetail> staff { get; set; }
	}

	/// <summary>
	/// Converted to a data table in nested mode, so this class and the classes under it hold only
	/// string properties and nested classes.
	/// </summary>
	public class PowerSchoolStaffDetail
	{
		public string id { get; set; }
		public string local_id { get; set; }
		public string admin_username { get; set; }
		public string teacher_username { get; set; }
		public PowerSchoolStaffName name { get; set; }
		public PowerSchoolStaffEmails emails { get; set; }
		public PowerSchoolSchoolAffiliations school_affiliations { get; set; }
	}

	public class PowerSchoolStaffName
	{
		public string first_name { get; set; }
		public string last_name { get; set; }
	}

	public class PowerSchoolStaffEmails
	{
		public string work_email { get; set; }
	}

	public class PowerSchoolSchoolAffiliations
	{
		public PowerSchoolSchoolAffiliation school_affiliation { get; set; }
	}

	public class PowerSchoolSchoolAffiliation
	{
		public string school_id { get; set; }
		public string type { get; set; }
		public string status { get; set; }
	}
}
