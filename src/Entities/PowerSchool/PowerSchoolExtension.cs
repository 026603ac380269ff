/*
 * Plain classes that mirror the JSON of a PowerSchool student extension response, nested as
 * student, extension data, table extension, then a list of name and value fields. Property names
 * copy the JSON keys, leading underscores included, so that a deserializer can match them by name.
 */
using System;
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
	/// <summary>
	/// The answer to "ws/v1/student/{id}?extensions=...":
	/// {"student":{"id":"..","_extension_data":{"_table_extension":{"name":"..","_field":[...]}}}}.
	/// Without extension data, _extension_data is null.
	/// </summary>
	public class PowerSchoolStudentExt
	{
		public PowerSchoolStudentExtDetail student { get; set; }
	}

	public class PowerSchoolStudentExtDetail
	{
		public string id { get; set; }
		public PowerSchoolExtensionData _extension_data { get; set; }
	}

	public class PowerSchoolExtensionData
	{
		public PowerSchoolTableExtension _table_extension { get; set; }
	}

	public class PowerSchoolTableExtension
	{
		public string name { get; set; }
		public List<PowerSchoolExtensionField> _field { get; set; }
	}

	public class PowerSchoolExtensionField
	{
		public string name { get; set; }
		public string value { get; set; }
	}
}
