/*
 * Pulls district, school, staff and student records from a paged JSON web API with a bearer token
 * and feeds them into the import rule as DataTables. Import reads the district and adds it as an
 * organization, then imports district-office staff, then pages through schools, creating a
 * location for each before importing that school's staff and students. Each page is deserialized
 * with Newtonsoft.Json, converted to a DataTable, given default values for organization, category
 * and location, converted again and passed to the import rule with a built-in group name. Student
 * tables also get extension columns, chosen by mapped field names that start with the extension
 * prefix and filled by one extra request per student. Student and staff totals and the cached
 * extension list are fields shared by all calls on one instance. Two test methods walk the same
 * endpoints only to log counts or mapped values, and each ends by closing the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MqCenCore;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;

namespace RecordImporter
{
	/// <summary>
	/// This class handles PowerSchool imports. There are a few things that make this one different from the others.
	/// First, it requires an access token so I grab an access token before calling the PowerSchool.Import method.
	/// </summary>
	class PowerSchoolImporter
	{
		/// <summary>
		/// Session used for settings, location lookups and organization creation; Import never
		/// closes it, only the test methods do.
		/// </summary>
		private MqCenCore.MqCensusSessionCore _session;
		/// <summary>
		/// Import rule whose definition supplies the service URL, the mapped fields and the default
		/// values; it is reset before each staff or student batch and receives every converted
		/// page.
		/// </summary>
		private UserImportRule _importRule;
		/// <summary>
		/// Running totals, added to once per school (and once for district-office staff) after that
		/// batch's paging loop finishes; they are never reset, so a second Import on the same
		/// instance keeps adding to them.
		/// </summary>
		private int _totalStudents;
		private int _totalStaff;
		/// <summary>
		/// Set after GetExtensionsFromMappings first scans the mappings; from then on the cached
		/// _extensions is returned without rescanning, even if the mappings change.
		/// </summary>
		private bool _extensionsRetreived;
		/// <summary>
		/// Bearer token sent on every request built by GetHttpClient, including the per-student
		/// extension calls, so it must stay valid for the whole run.
		/// </summary>
		private string _authToken = "";
		private string _extensions = "";

		/// <summary>
		/// Only stores its arguments; no request is made until Import or a test method is called.
		/// </summary>
		public PowerSchoolImporter(UserImportRule importRule, MqCenCore.MqCensusSessionCore session, string authToken)
		{
			_session = session;
			_importRule = importRule;
			_authToken = authToken;
		}

		#region Testing

		/// <summary>
		/// This test import method allows you to step through the 
		/// code to check for errors in the import process.
		/// </summary>
		public async Task TestPowerSchoolExtensions()
		{
			// There is no catch here, so an exception still reaches the caller, but the finally
			// block closes the session first.
			try
			{
				using HttpClient client = GetHttpClient();

				// InitializeImport runs before any default value or conversion touches the rule
				// definition, the same order Import uses.
				_importRule.ImpRuleDefinition.InitializeImport();

				// get the district info
				PowerSchoolDistrictDetail district = null;
				// The district is read only to supply the organization default for the students
				// below; if this request fails, nothing else in the method runs.
				string strQuery = "ws/v1/district?";
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
				var response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					string districtString = await response.Content.ReadAsStringAsync();
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
					PowerSchoolDistrictContainer districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
					if (districtContainer != null)
					{
						district = districtContainer.district;

						// Only the first page of up to five schools is read, and for each only the
						// first page of up to ten active students, so at most fifty students are
						// processed.
						strQuery = "ws/v1/district/school?pagesize=5&page=1";
						MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
						response = await client.GetAsync(strQuery).ConfigureAwait(false);
						if (response.IsSuccessStatusCode)
						{
							string schoolsString = await response.Content.ReadAsStringAsync();
							MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
							PowerSchoolSchoolContainer schoolsContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
							if (schoolsContainer != null)
							{
								if (schoolsContainer.schools.school == null)
								{
									MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
								}
								else
								{
									foreach (PowerSchoolSchoolDetail school in schoolsContainer.schools.school)
									{
										// now do the students
										strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
										MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
										response = await client.GetAsync(strQuery).ConfigureAwait(false);
										if (response.IsSuccessStatusCode)
										{
											string studentString = await response.Content.ReadAsStringAsync();
											MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
											PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
											if (studentContainer != null)
											{
												List<PowerSchoolStudentDetail> students = studentContainer.students.student;
												if (students == null)
													MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
												else
												{
													MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
													// The table is built with the same converter
													// settings as ImportStudents, so the logged columns
													// follow the same conversion path as a real import.
													ImportToDataTableConverter objConverter = new ImportToDataTableConverter(null);
													objConverter.ConvertPropertiesInLowerLevels = true;
													DataTable dataTable = objConverter.Convert(students, _importRule.ImpRuleDefinition);

													// Default values are added to the shared rule
													// definition on every pass, before conversion reads
													// them.
													if (district != null)
														_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
													_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.nStudents).ToString());

													// add the mappings for the extensions
													await AddExtensionData(dataTable, UserAccount.CategoryEnum.nStudents);

													PowerSchoolDataConverter powerSchoolConverter = new PowerSchoolDataConverter();
													// A null location is passed, unlike ImportStudents,
													// so this test converts without a school location.
													powerSchoolConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

													// Nothing is imported; the converted rows are only
													// written to the log, matched against the fields of
													// the users project.
													LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.nUsers));  // grab Users project (temporarily)

													dataTable = null;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				_session.CloseSession();
			}
		}

		// This method is mainly to use the PowerSchool API Selector Status and Error counts to verify that my import counts are the same.
		public async Task GetStudentCount(string conditionsQuery)
		{
			// Collects one line per school, for example "3) Central = 250" plus CRLF; it is logged
			// with the district total as one warning at the end.
			string logResults = "";
			int districtCount = 0;
			using HttpClient client = GetHttpClient();

			string strQuery = "ws/v1/district?";
			MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
			var response = await client.GetAsync(strQuery).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				string districtString = await response.Content.ReadAsStringAsync();
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
				PowerSchoolDistrictContainer districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
				if (districtContainer != null)
				{
					// district is not used in this method, I just wanted to test that the district is accessible to Web API
					PowerSchoolDistrictDetail district = districtContainer.district;

					// Schools come from one page of up to 100, while students are paged per school
					// in the loop below.
					strQuery = "ws/v1/district/school?pagesize=100&page=1";
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
					response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						string schoolsString = await response.Content.ReadAsStringAsync();
						MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
						PowerSchoolSchoolContainer schoolsContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
						if (schoolsContainer != null)
						{
							if (schoolsContainer.schools.school == null)
							{
								MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
							}
							else
							{
								int schoolCount = 0;
								foreach (PowerSchoolSchoolDetail school in schoolsContainer.schools.school)
								{
									int countPerSchool = 0;
									int intCurrentPage = 0;
									bool boolMoreRecords = true;
									schoolCount++;
									MqUtilsNET.MqEventLog.LogInformation("Getting Students for " + school.name);
									// the call to GetStudents can return a max of 100 students, so we need to keep looping until there are no more records
									while (boolMoreRecords)
									{
										// Paging starts at page 1 and ends only when a page's
										// student list deserializes as null; for a school with 250
										// students, pages 1 to 3 add 100, 100 and 50 to
										// countPerSchool, and a later empty page stops the loop.
										intCurrentPage++;
										strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
										if (!string.IsNullOrEmpty(conditionsQuery))
										{
											// conditionsQuery is appended unencoded as the q
											// filter, so it must already be in the API's filter
											// syntax, such as school_enrollment.enroll_status==A
											// as the imports use.
											strQuery += "&q=" + conditionsQuery;  // add extra conditions passed in the query string
										}

										MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);

										response = await client.GetAsync(strQuery).ConfigureAwait(false);
										// A non-success status throws with the status code as its
										// message, leaving the method before the summary is logged
										// and before CloseSession runs.
										if (response.IsSuccessStatusCode)
										{
											string studentString = await response.Content.ReadAsStringAsync();
											MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
											PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
											if (studentContainer != null)
											{
												List<PowerSchoolStudentDetail> students = studentContainer.students.student;
												if (students == null)
													boolMoreRecords = false; // no more records in this school
												else
												{
													countPerSchool += students.Count;
												}
											}
										}
										else
											throw new Exception(response.StatusCode.ToString());
									}

									logResults += schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
									districtCount += countPerSchool;
								}
							}
						}
						MqUtilsNET.MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
					}
				}
			}

			_session.CloseSession();
		}

		/// <summary>
		/// Validate that the import worked
		/// </summary>
		private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
		{
			// Rows are numbered from 1 in the log. A column is logged only if a mapping's external
			// name matches it case-insensitively under the current culture; when the users project
			// has that field, its caption is prefixed to the id, giving lines like
			// "name.first_name (Given Name-12) = value".
			int i = 1;
			foreach (DataRow row in dataTable.Rows)
			{
				string logResults = "";
				foreach (DataColumn col in row.Table.Columns)
				{
					string colName = col.ColumnName;
					if (mappedFields != null)
					{
						// look in the current columns
						MappedField testField = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
						if (testField != null)
						{
							// Good - found the column
							string fieldID = testField.FieldID.ToString();
							if (usersProject.Fields.Exists(testField.FieldID))
								fieldID = usersProject.Fields.GetField(testField.FieldID).Caption + "-" + testField.FieldID;
							logResults += colName + " (" + fieldID + ") = " + VNDBUtils.VNDataRow.Get(row, colName) + "\r\n";
						}
					}
				}
				MqUtilsNET.MqEventLog.LogInformation("student " + i + "\r\n" + logResults);
				i++;
			}
		}

		#endregion

		/// <summary>
		/// Imports PowerSchool data using the School Records API.
		/// </summary>
		public async Task Import()
		{
			// Every exception, including a non-success status from the school list, is caught and
			// logged here, so callers see no failure and FinalizeImport is skipped whenever one
			// occurs.
			try
			{
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff");

				using HttpClient client = GetHttpClient();

				// Must run before the first staff or student batch, which add default values to
				// and import through this definition.
				_importRule.ImpRuleDefinition.InitializeImport();

				// get the district info and add it to the database
				PowerSchoolDistrictDetail district = null;
				string strQuery = "ws/v1/district?";
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
				// A failed or unparsable district response leaves district null; AddDistrict then
				// does nothing and later batches get no organization default.
				HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					string districtString = await response.Content.ReadAsStringAsync(); ;
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
					PowerSchoolDistrictContainer districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
					if (districtContainer != null)
					{
						district = districtContainer.district;
					}
				}
				// The district is added before any batch that uses its name as the organization
				// default. Its return value is not used.
				AddDistrict(district);

				// get all of the staff for the district
				if (ShouldImport(UserAccount.CategoryEnum.nStaff))
					await ImportStaff(null, _importRule.ImpRuleDefinition, district, null);
				else
					MqUtilsNET.MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to");

				// Students are separated into schools, so first we need to get all of the
				// schools in the district.
				int intCurrentPage = 0;
				// Schools are paged 100 at a time until a page has no school list; with 230
				// schools, pages 1 to 3 carry 100, 100 and 30, and a following page without a list
				// ends the loop.
				bool boolMoreRecords = true;
				while (boolMoreRecords)
				{
					intCurrentPage++;
					strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
					response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						string schoolsString = await response.Content.ReadAsStringAsync();
						MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
						PowerSchoolSchoolContainer schoolsContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
						if (schoolsContainer != null)
						{
							if (schoolsContainer.schools.school == null)
								boolMoreRecords = false; // no more records
							else
							{
								MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schoolsContainer.schools.school.Count + "schools");
								// Each school's location is created first because both the staff
								// and the student import of that school use it; ShouldImport
								// rereads the settings for every school.
								foreach (PowerSchoolSchoolDetail school in schoolsContainer.schools.school)
								{
									// Add this school location to the imported data
									VNLocation schoolLocation = AddLocation(school);

									// import staff at this school
									if (ShouldImport(UserAccount.CategoryEnum.nProfessionalFaculties))
										await ImportStaff(school, _importRule.ImpRuleDefinition, district, schoolLocation);
									else
										MqUtilsNET.MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");

									// import students at this school
									if (ShouldImport(UserAccount.CategoryEnum.nStudents))
										await ImportStudents(school, _importRule.ImpRuleDefinition, district, schoolLocation);
									else
										MqUtilsNET.MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");

								}
							}
						}
					}
					else
						throw new Exception(response.StatusCode.ToString());
				}

				// Runs once, after every school page has been processed.
				_importRule.ImpRuleDefinition.FinalizeImport();

				MqUtilsNET.MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff);

			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// This adds the district if it doesn't already exist.
		/// </summary>
		private bool AddDistrict(PowerSchoolDistrictDetail district)
		{
			// Returns true only when a new organization was created; a null district, an existing
			// organization of the same name or a failed create return false, and exceptions are
			// logged, not thrown.
			bool blnRetVal = false;
			try
			{
				if (district != null)
				{
					OrganizationCollection col = new OrganizationCollection(_session);
					// Existence is checked by name only, so a district whose name changes gets a
					// new organization, while the uuid is only stored on the new record.
					if (!col.Exists(district.name))
					{
						UserAccountBase objUser = new UserAccountBase();
						objUser.ExternalID_PowerSchool = district.uuid;
						objUser.Name = district.name;
						if (col.Create(objUser) > 0)
						{
							blnRetVal = true;
						}
					}
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}

			return blnRetVal;
		}

		/// <summary>
		/// This adds a location to grade level at PowerSchool if it doesn't already exist.
		/// </summary>
		/// <returns>VNLocation - created location</returns>
		private VNLocation AddLocation(PowerSchoolSchoolDetail school)
		{
			// Stays null when nothing matches and the school has no physical address, or when
			// creation fails; staff then get no location default and students are converted with a
			// null location.
			VNLocation retLocation = null;
			try
			{
				VNDBUtils.Field fld = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);  // we're only handling the standard location
				MqUtilsNET.MqEventLog.LogInformation("looking for location " + school.name);
				// The school name is looked up with no parent location, and a match is returned
				// without building any hierarchy.
				VNLocation objLoc = _session.Locations.FindMatchOrCreateInLevel(school.name, null, fld, false);
				if (objLoc == null)
				{
					MqUtilsNET.MqEventLog.LogInformation("location not found, so create one");
					if (school.addresses != null && school.addresses.physical != null)
					{
						// create a new state and city

						// create this level
						string country = DefaultCountry();
						// The country node is prepared before checking for an existing match, but
						// Add runs only when none is found, so later schools reuse the same
						// country.
						VNLocation countryLocation = new VNLocation(_session, 0) { ShortName = country, Level = VNLocation.LevelEnum.nCountry, Status = Role.Status.nActive };
						countryLocation.SetParentID(0);
						VNLocation existingCountry = _session.Locations.FindMatchOrCreateInLevel(country, null, fld, false);
						int newCountryID = existingCountry != null ? existingCountry.ID : countryLocation.Add();

						VNLocation stateLocation = new VNLocation(_session, 0) { ShortName = school.addresses.physical.state_province, Level = VNLocation.LevelEnum.nStateProvince, Country = country, Status = Role.Status.nActive };
						stateLocation.SetParentID(newCountryID);
						// The state is looked up under the country's id, so a state of the same
						// name under another parent is not reused.
						VNLocation existingState = _session.Locations.FindMatchOrCreateInLevel(stateLocation.ShortName, _session.Locations.Get(newCountryID), fld, false);
						int newStateID = existingState != null ? existingState.ID : stateLocation.Add();

						VNLocation cityLocation = new VNLocation(_session, 0) { ShortName = school.name, Level = VNLocation.LevelEnum.nCity, Country = country, City = school.addresses.physical.city, Status = Role.Status.nActive };
						cityLocation.SetParentID(newStateID);
						// The city level, named after the school, is added without a lookup
						// because the name search above already found no match; a result of zero
						// or less leaves retLocation null.
						int newCityID = cityLocation.Add();

						// add the new location
						if (newCityID > 0)
							retLocation = _session.Locations.Get(newCityID);
					}
				}
				else
				{
					MqUtilsNET.MqEventLog.LogInformation("Found location " + objLoc.ID);
					retLocation = objLoc;
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
			return retLocation;
		}

		/// <summary>
		/// Country used by every location node AddLocation creates.
		/// </summary>
		public static string DefaultCountry()
		{
			return "USA";
		}

		private async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule,
			PowerSchoolDistrictDetail district, VNLocation schoolLocation)
		{
			// Each page is converted and imported on its own, so an error on page 3 leaves pages 1
			// and 2 imported; the error is logged, and this school's count is not added to
			// _totalStudents.
			try
			{
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students");
				// Reset runs once per school, before the first page, not between pages.
				_importRule.Reset();

				using HttpClient client = GetHttpClient();

				int studentCount = 0;
				int intCurrentPage = 0;
				bool boolMoreRecords = true;

				MqUtilsNET.MqEventLog.LogInformation("Getting Students for " + school.name);
				// the call to GetStudents can return a max of 100 students, so we need to keep looping until there are no more records
				while (boolMoreRecords)
				{
					intCurrentPage++;
					// Only active enrollments (enroll_status==A) are requested, 100 per page, with
					// demographic, address, contact, enrollment, schedule, fee and lunch
					// expansions.
					string strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);

					var response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						string studentsString = await response.Content.ReadAsStringAsync();
						MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentsString);
						PowerSchoolStudentContainer studentsContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentsString);
						if (studentsContainer != null)
						{
							List<PowerSchoolStudentDetail> students = studentsContainer.students.student;
							if (students == null)
								boolMoreRecords = false; // no more records
							else
							{
								MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students");
								_importRule.ImpRuleDefinition.TotalProcessed = students.Count;  // the total records in this API call only relates to this one call, so we need to set it for each call
								ImportToDataTableConverter objConverter = new ImportToDataTableConverter(null);
								objConverter.ConvertPropertiesInLowerLevels = true;
								DataTable dataTable = objConverter.Convert(students, _importRule.ImpRuleDefinition);

								// Default values are added again for every page, and the
								// organization default is added only when the district was read.
								if (district != null)
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
								_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.nStudents).ToString());

								// add the mappings for the extensions
								await AddExtensionData(dataTable, UserAccount.CategoryEnum.nStudents);

								// convert the values
								PowerSchoolDataConverter powerSchoolConverter = new PowerSchoolDataConverter();
								// The school location is passed into conversion here, while staff
								// batches instead get it as a Location default value.
								powerSchoolConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);

								// now dump the data
								_importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name });

								studentCount += students.Count;
							}
						}
					}
					else
						throw new Exception(response.StatusCode.ToString());
				}
				// Called on the importRule parameter, which Import passes as
				// _importRule.ImpRuleDefinition, once per school and only after every page
				// succeeded.
				importRule.SetLastRunData();
				_totalStudents += studentCount;

				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount + " students at " + school.name);
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// Imports staff for one school or, when school is null, the district office, paging 100 at
		/// a time like ImportStudents; errors are logged and leave _totalStaff unchanged for that
		/// batch.
		/// </summary>
		private async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule,
			PowerSchoolDistrictDetail district, VNLocation schoolLocation)
		{
			try
			{
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff");
				_importRule.Reset();

				using HttpClient client = GetHttpClient();

				int staffCount = 0;
				int intCurrentPage = 0;
				bool boolMoreRecords = true;
				string schoolID = "0"; // "0" = district office
				string schoolName = "district office";
				if (school != null)
				{
					schoolID = school.id;
					schoolName = school.name;
				}

				MqUtilsNET.MqEventLog.LogInformation("Getting Staff for " + schoolName);
				// the call to GetStaff can return a max of 100 staff members, so we need to keep looping until there are no more records
				while (boolMoreRecords)
				{
					intCurrentPage++;
					// Staff pages request address, email, phone and school affiliation expansions
					// and have no enrollment filter.
					string strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
					MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery);

					var response = await client.GetAsync(strQuery).ConfigureAwait(false);
					if (response.IsSuccessStatusCode)
					{
						string staffString = await response.Content.ReadAsStringAsync();
						MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString);
						PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
						if (staffContainer != null)
						{
							List<PowerSchoolStaffDetail> staffs = staffContainer.staffs.staff;
							if (staffs == null)
								boolMoreRecords = false; // no more records
							else
							{
								MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffs.Count + "staffs");
								_importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;  // the total records in this API call only relates to this one call, so we need to set it for each call
								ImportToDataTableConverter objConverter = new ImportToDataTableConverter(null);
								objConverter.ConvertPropertiesInLowerLevels = true;
								DataTable dataTable = objConverter.Convert(staffs, _importRule.ImpRuleDefinition);

								if (district != null)
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
								// School staff get the location's full name from GetSchoolFullName
								// as a default value; district-office staff, with a null location,
								// get none.
								if (schoolLocation != null)
									_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
								// Category is nStaff for district-office staff and
								// nProfessionalFaculties for school staff, matching the
								// ShouldImport checks in Import.
								_importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)(school == null ? UserAccount.CategoryEnum.nStaff : UserAccount.CategoryEnum.nProfessionalFaculties)).ToString());

								// convert the values
								PowerSchoolDataConverter powerSchoolConverter = new PowerSchoolDataConverter();
								// No location is passed to conversion for staff, because the
								// location has already been set as a default value.
								powerSchoolConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);

								// now dump the data
								_importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });

								// Added only after the page was imported, so staffCount counts
								// imported pages, not failed ones.
								staffCount += staffs.Count;
							}
						}
					}
					else
						throw new Exception(response.StatusCode.ToString());
				}
				importRule.SetLastRunData();
				_totalStaff += staffCount;

				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount + " staff at " + schoolName);
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		private async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
		{
			// Only student tables are enriched; for any other category the method does nothing.
			// Each student row causes one extra request, so a page of 100 students makes 100
			// calls.
			try
			{
				string extensions = ""; // extensions to retreive comma separated
				if (type == UserAccount.CategoryEnum.nStudents)
				{
					// get the extensions from the ImportRule mapped fields
					extensions = GetExtensionsFromMappings();
					MqUtilsNET.MqEventLog.LogInformation("AddExtensionData extensions=" + extensions);

					if (!string.IsNullOrEmpty(extensions))
					{
						// Need to add a new column to the data table for each extension mapped field
						AddExtensionMappingColumnsToTable(dataTable);

						// For each student, we need to query for the extension data
						MappedField fld = _importRule.ImpRuleDefinition.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
						// Student ids come from the column mapped to the external id field;
						// without that mapping no values are filled, although the empty extension
						// columns have already been added.
						if (fld != null)
						{
							foreach (DataRow row in dataTable.Rows)
							{
								string studentIDString = MqUtilsNET.MqCenUtils.IfNull(row[fld.ExternalFieldName]);
								// Rows with an empty or non-numeric id are skipped, leaving their
								// extension columns unset.
								if (studentIDString != "" && MqUtilsNET.MqCenUtils.IsNumeric(studentIDString))
								{
									int studentId = MqUtilsNET.MqCenUtils.IfNullL(studentIDString);
									await FillStudentExtensions(studentId, row, extensions);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// Marks a mapped external field name as an extension value, written as
		/// EXT.extension.field, for example EXT.myext.myfield.
		/// </summary>
		private const string EXTENSION_PREFIX = "EXT.";

		/// <summary>
		/// Parse through the imp rule mappings looking for external fields that start with "EXT.".
		/// </summary>
		private string GetExtensionsFromMappings()
		{
			// For mappings EXT.a.x, EXT.a.y and EXT.b.z the result is "a,b": the second segment is
			// taken, empty names and duplicates are dropped, and mapping order is kept. A bare
			// "EXT." splits into "EXT" and an empty name, so it adds nothing.
			string retVal = "";
			try
			{
				if (!_extensionsRetreived)
				{
					List<string> extensionList = new List<string>();
					foreach (MappedField fld in _importRule.ImpRuleDefinition.MappedFields)
					{
						if (fld.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
						{
							// this is an extension field
							string extName = "";
							string[] splits = fld.ExternalFieldName.Split('.');
							if (splits.Length >= 2)
							{
								extName = splits[1];

								// check for duplicates
								if (!string.IsNullOrEmpty(extName) && !extensionList.Exists(x => x == extName))
								{
									MqUtilsNET.MqEventLog.LogInformation("Adding extension " + extName);
									extensionList.Add(extName);
								}
							}
						}
					}

					if (extensionList.Count > 0)
					{
						retVal = string.Join(",", extensionList);
					}
					// Cached even when empty, so a rule without extension mappings is not scanned
					// again.
					_extensions = retVal;
					_extensionsRetreived = true;
				}
				MqUtilsNET.MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions);
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
			// If an exception occurs before caching, the previous _extensions is returned, which
			// on the first call is the empty initial value.
			return _extensions;
		}

		/// <summary>
		/// Whenever extensions are used, we need to add columns to the import file and this data table
		/// so that the mappings can be made.
		/// </summary>
		private void AddExtensionMappingColumnsToTable(DataTable dataTable)
		{
			// Adds one string column per distinct EXT. mapping name not already present, so
			// EXT.a.x and EXT.a.y become two columns; FillStudentExtensions later writes into them
			// by the same full name.
			try
			{
				// we need to add this mapping column to the data table
				foreach (MappedField fld in _importRule.ImpRuleDefinition.MappedFields)
				{
					if (fld.ExternalFieldName.StartsWith(EXTENSION_PREFIX) && !dataTable.Columns.Contains(fld.ExternalFieldName))
					{
						MqUtilsNET.MqEventLog.LogInformation("Adding extension column " + fld.ExternalFieldName);
						DataColumn column = new DataColumn(fld.ExternalFieldName);
						column.DataType = System.Type.GetType("System.String");
						dataTable.Columns.Add(column);
					}
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		/// <summary>
		/// This only adds extensions from the imp mappings, so only those values are added.
		/// </summary>
		private async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
		{
			// Each call creates and disposes its own HttpClient, so there is one client per
			// student row.
			try
			{
				using HttpClient client = GetHttpClient();

				// extensions is the comma-separated list from GetExtensionsFromMappings, giving a
				// query such as ws/v1/student/123?extensions=a,b.
				string strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;
				MqUtilsNET.MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery);
				var response = await client.GetAsync(strQuery).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					string studentStringWithExtensions = await response.Content.ReadAsStringAsync();
					MqUtilsNET.MqEventLog.LogInformation("studentStringWithExtensions=" + studentStringWithExtensions);
					PowerSchoolStudentExt studentExt = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentStringWithExtensions);
					// The response is read as a single table extension, so values are filled only
					// for mappings whose extension name equals that extension's name; mappings for
					// any other extension leave their columns unset.
					if (studentExt != null && studentExt.student._extension_data != null &&
						studentExt.student._extension_data._table_extension != null &&
						studentExt.student._extension_data._table_extension._field != null)
					{
						// find all mappings that start with "EXT."
						foreach (MappedField fld in _importRule.ImpRuleDefinition.MappedFields)
						{
							if (fld.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
							{
								// this is an extension field
								string extName = "";
								string fieldName = "";
								string[] splits = fld.ExternalFieldName.Split('.');
								if (splits.Length >= 2)
								{
									extName = splits[1];
									// A mapping with only two segments, such as EXT.a, keeps
									// fieldName empty, and the comparison below matches it only to
									// a field whose name is also empty.
									if (splits.Length >= 3)
										fieldName = splits[2];

									// if the extension name matches the parsed extension name, then find the extension field value
									if (string.Compare(extName, studentExt.student._extension_data._table_extension.name) == 0)
                                    {
										foreach (PowerSchoolExtensionField objExtField in studentExt.student._extension_data._table_extension._field)
										{
											if (string.Compare(fieldName, objExtField.name) == 0)
											{
												// Only matched fields are written; a row keeps its
												// earlier value in any column the response has no
												// matching field for.
												row[fld.ExternalFieldName] = objExtField.value;
												MqUtilsNET.MqEventLog.LogInformation("Setting field " + fld.ExternalFieldName + " to " + objExtField.value + " for student " + studentID);
											}
										}
									}									
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}
		}

		private bool ShouldImport(UserAccount.CategoryEnum type)
		{
			// Reads the multi-choice setting on every call: nStudents requires "Students", and
			// both nStaff and nProfessionalFaculties require "Staff", so district and school staff
			// are turned on or off together. Any other category, a missing setting or a lookup
			// error returns false.
			bool blnRetVal = false;
			try
			{
				MultiChoiceValues importOptions = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.MasterConfiguration).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
				if (importOptions != null)
				{
					if (type == UserAccount.CategoryEnum.nStudents)
                    {
						if (importOptions.Values.Contains("Students"))
							blnRetVal = true;
					}
					else if (type == UserAccount.CategoryEnum.nProfessionalFaculties || type == UserAccount.CategoryEnum.nStaff)
                    {
						if (importOptions.Values.Contains("Staff"))
							blnRetVal = true;
					}
				}
			}
			catch (Exception e)
			{
				MqUtilsNET.MqEventLog.LogError(e);
			}

			return blnRetVal;
		}

		private HttpClient GetHttpClient()
		{
			// A new client per call, disposed by each caller's using. Relative paths such as
			// ws/v1/district are resolved against BaseAddress, so a ServiceURL without a trailing
			// slash has its last path segment replaced instead of extended.
			HttpClient client = new HttpClient
			{
				BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL)
			};

			// clear the Accept header
			client.DefaultRequestHeaders.Accept.Clear();

			// Add our custom headers
			// REQUIRED: Sets header to indicate the client request format and response format.
			client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			// REQUIRED: Sets header to define the return token
			client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));

			return client;
		}

		public static string GetSchoolFullName(VNLocation schoolLoc)
		{
			// Returns an empty string for a null location, otherwise the result of
			// ResolveFullName(3); ImportStaff uses it as the Location default value.
			string retVal = "";
			if (schoolLoc != null)
				retVal = schoolLoc.ResolveFullName(3);
			return retVal;
		}

	}
}
