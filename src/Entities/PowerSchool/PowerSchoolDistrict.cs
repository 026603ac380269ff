using System;

namespace RecordImporter.Entities.PowerSchool
{
	/// <summary>
	/// The answer to "ws/v1/district": {"district":{...}}.
	/// </summary>
	public class PowerSchoolDistrictContainer
	{
		public PowerSchoolDistrictDetail district { get; set; }
	}

	public class PowerSchoolDistrictDetail
	{
		public string name { get; set; }
		public string uuid { get; set; }
	}
}
