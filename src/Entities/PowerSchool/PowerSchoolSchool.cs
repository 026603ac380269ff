using System;
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
	/// <summary>
	/// The answer to "ws/v1/district/school": {"schools":{"school":[...]}}. A page past the end
	/// is {"schools":{}}, which leaves school null.
	/// </summary>
	public class PowerSchoolSchoolContainer
	{
		public PowerSchoolSchools schools { get; set; }
	}

	public class PowerSchoolSchools
	{
		public List<PowerSchoolSchoolDetail> school { get; set; }
	}

	public class PowerSchoolSchoolDetail
	{
		public string id { get; set; }
		public string name { get; set; }
		public PowerSchoolSchoolAddresses addresses { get; set; }
	}

	public class PowerSchoolSchoolAddresses
	{
		public PowerSchoolAddress physical { get; set; }
	}

	public class PowerSchoolAddress
	{
		public string street { get; set; }
		public string city { get; set; }
		public string state_province { get; set; }
		public string postal_code { get; set; }
	}
}
