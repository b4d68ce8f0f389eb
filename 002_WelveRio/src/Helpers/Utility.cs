/*
 * Shared static helpers for a web API. They parse query-string values into query, parameter and
 * request models, turn a property name and value into Dynamic LINQ where and order-by text, read
 * and write a settings.json file under the site root, and keep a five-minute in-memory cache.
 * Database helpers branch on ConnectionSQLModel.DBSystem to pick a SQL Server, MySQL or PostgreSQL
 * context, so that value must be set before they run. ResolveAuthorizedDatabases and
 * VerifyUserDatabase both rest on GetAssignedDatabases. Other helpers build random codes, format
 * phone numbers, read enum descriptions, log exceptions with request data, and check URLs and
 * connectivity.
 */
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Services.IServices;
using log4net;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using Owin;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using SQLEQQueryModels = WelveRio.Models.ModelContexts.SQLServerContext;

namespace WelveRio.Helpers
{
    /// <summary>
	/// Utility Helper contained general purpose code.
	/// </summary>
    public static partial class Utility
	{
		/// <summary>
		/// Shared log4net logger for the class: LogInformation writes at Info level and
		/// GetAllMessages writes request details at Error level.
		/// </summary>
		private static readonly ILog log = log4net.LogManager.GetLogger(typeof(Utility));
		public static void LogInformation(string message)
		{
			log.Info(message);
		}

		/// <summary>
		/// Process-wide default cache shared by every caller, so all keys live in one namespace and
		/// callers need distinct keys.
		/// </summary>
		public static readonly MemoryCache _cache = MemoryCache.Default;
		/// <summary>
		/// Absolute lifetime applied by AddCache, counted from the moment of insertion; reading an
		/// entry does not extend it.
		/// </summary>
		public const int CACHE_DURATION_MINUTES = 5;

		public static void ClearCache(string key)
		{
			// Removing a key that is not cached changes nothing.
			_cache.Remove(key);
		}

		/// <summary>
		/// MemoryCache.Add does not replace an existing entry. If the key is already cached, the
		/// old value and its expiry stay, so a caller refreshing a value should call ClearCache
		/// first.
		/// </summary>
		public static void AddCache(string key, object result)
		{
			_cache.Add(key, result, DateTime.Now.AddMinutes(CACHE_DURATION_MINUTES));
		}

		/// <summary>
		/// Returns null when the key was never added, was removed or has expired, so callers must
		/// check before casting.
		/// </summary>
		public static object GetCache(string key)
		{
			return _cache.Get(key);
		}

		/// <summary>
		/// Operators that GetWhereConditionString may place between a property and its value. Any
		/// other token is rejected before it reaches the expression text.
		/// </summary>
		private static readonly string[] ComparisonOperators = { "=", "==", "!=", "<>", "<", "<=", ">", ">=" };

		/// <summary>
		/// Trims surrounding spaces, so " &gt;= " passes as "&gt;=", and throws ArgumentException
		/// for any other token, such as LIKE. Callers test for null or empty before calling,
		/// because Trim on null would throw.
		/// </summary>
		private static string GetComparisonOperator(string comparision)
		{
			var op = comparision.Trim();
			if (!ComparisonOperators.Contains(op))
			{
				throw new ArgumentException("Unsupported comparison operator.", nameof(comparision));
			}
			return op;
		}

		/// <summary>
		/// Renders a value as a literal for Dynamic LINQ text. Booleans become true or false, and
		/// numeric primitives and decimal are converted with invariant culture, so "1.5" keeps its
		/// dot. Any other type, char included, is wrapped in double quotes with inner quotes
		/// doubled. Text that does not convert throws FormatException.
		/// </summary>
		private static string FormatFilterLiteral(System.Type type, string value)
		{
			if (type == typeof(bool))
			{
				return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "true" : "false";
			}
			if ((type.IsPrimitive && type != typeof(char)) || type == typeof(decimal))
			{
				// Converting to the target type and back normalises the text, e.g. " 42 " for an
				// int becomes 42. A value out of range, like 300 for a byte, throws
				// OverflowException.
				var converted = (IFormattable)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				return converted.ToString(null, CultureInfo.InvariantCulture);
			}
			return string.Format("\"{0}\"", value?.Replace("\"", "\"\""));
		}

		/// <summary>
		/// Builds a Dynamic LINQ predicate for one property of t, choosing the branch by the
		/// underlying type after Nullable is removed. Strings match by Contains or by an operator,
		/// dates match a whole day or part of one, and other types compare against a formatted
		/// literal.
		/// </summary>
		public static string GetWhereConditionString(this System.Type t, string filterName, string filterValue, string comparision = null)
		{
			PropertyInfo[] properties = t.GetProperties();
			// Lookup is an exact, case-sensitive match on the property name. An unknown name
			// leaves theProperty null, and the next line throws.
			var theProperty = properties.Where(s => s.Name == filterName).FirstOrDefault();
			var theType = theProperty.PropertyType;
			// Unwraps int? to int, DateTime? to DateTime and so on, so nullable properties follow
			// the same branches as their base types.
			if (theType.IsGenericType && theType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				theType = theType.GetGenericArguments()[0];
			}
			if (theType.Name.ToLower() == "string")
			{
				// Doubles embedded quotes, the same escaping FormatFilterLiteral applies, before
				// the value is placed between quotes.
				filterValue = filterValue?.Replace("\"", "\"\"");
				if (string.IsNullOrEmpty(comparision))
				{
					// With no operator a string filter is a substring test, e.g. filterName Name
					// with value ab gives Name.Contains("ab").
					var where = string.Format("{0}.Contains(\"{1}\")", filterName, filterValue);
					return where;
				}
				else
				{
					// The operator fills slot 2, e.g. Name, ab and "=" give Name = "ab".
					var where = string.Format("{0} {2} \"{1}\"", filterName, filterValue, GetComparisonOperator(comparision));
					return where;
				}
			}
			else if (theType.Name.ToLower() == "datetime")
			{
				// DateTime.TryParse uses the current culture, so whether a text parses, and as
				// which day, depends on the server's culture settings.
				if (DateTime.TryParse(filterValue, out DateTime filterDate))
				{
					// A parsed date selects the span from its midnight up to, but not including,
					// the next midnight, and the input's time part is dropped. AddDays rolls month
					// and year ends correctly. Any comparison operator passed in is ignored on
					// this path.
					var filterDatePlus1 = filterDate.AddDays(1);
					var where = string.Format("{0} >= DateTime({1}, {2}, {3}) AND {0} < DateTime({4}, {5}, {6})",
						filterName, filterDate.Year, filterDate.Month, filterDate.Day,
						filterDatePlus1.Year, filterDatePlus1.Month, filterDatePlus1.Day);
					return where;
				}
				else
				{
					// Text that is not a date becomes a partial match on the year, month or day
					// numbers. For example, 12 matches a month of 12, a day of 12 or a year whose
					// digits contain 12.
					filterValue = filterValue?.Replace("\"", "\"\"");
					// Checks the declared property type rather than theType, because theType has
					// already been unwrapped. Nullable columns need the HasValue guard before
					// .Value is read.
					if (theProperty.PropertyType.IsGenericType && theProperty.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
					{
						var where = string.Format("{0}.HasValue AND ({0}.Value.Year.ToString().Contains(\"{1}\") OR {0}.Value.Month.ToString().Contains(\"{1}\") OR {0}.Value.Day.ToString().Contains(\"{1}\"))",
							filterName, filterValue);
						return where;
					}
					else
					{
						// Same partial match without a HasValue guard, since a non-nullable
						// DateTime always has a value.
						var where = string.Format("{0}.Year.ToString().Contains(\"{1}\") OR {0}.Month.ToString().Contains(\"{1}\") OR {0}.Day.ToString().Contains(\"{1}\")",
							filterName, filterValue);
						return where;
					}
				}
			}
			else
			{
				if (string.IsNullOrEmpty(comparision))
				{
					// Other types default to equality, e.g. Age with 30 gives Age = 30, and a bool
					// property gives IsActive = true.
					var where = string.Format("{0} = {1}", filterName, FormatFilterLiteral(theType, filterValue));
					return where;
				}
				else
				{
					var where = string.Format("{0} {2} {1}", filterName, FormatFilterLiteral(theType, filterValue), GetComparisonOperator(comparision));
					return where;
				}
			}
		}

		/// <summary>
		/// Joins each FieldName and Type pair with commas, e.g. Name asc and Id desc give "Name
		/// asc,Id desc". An empty list gives an empty string, and a null list throws.
		/// </summary>
		public static string GetOrderString(List<OrderModel> orders)
		{
			var strList = new List<string>();
			for (var i = 0; i < orders.Count; i++)
			{
				strList.Add(string.Format("{0} {1}", orders[i].FieldName, orders[i].Type));
			}
			return string.Join(",", strList);
		}

		public static string SplitYearFromDate(DateTime date)
		{
			var year = "";
			// Convert.ToDateTime hands the DateTime back unchanged; only its Year number is turned
			// into text.
			year = Convert.ToDateTime(date).Year.ToString();
			return year;
		}

		/// <summary>
		/// Reads paging, ordering, filtering and GetAll values from the query string into a
		/// QueryModel. Absent or unparsable numbers leave the model's defaults in place, while
		/// malformed JSON in Order, MultipleOrders or Filters throws from JsonConvert.
		/// </summary>
		public static QueryModel GetQueryModel(HttpRequest httpRequest)
		{
			var returnValue = new QueryModel();

			//Get Page
			if (httpRequest.QueryString["Page"] != null)
			{
				var strPage = httpRequest.QueryString["Page"];
				if (int.TryParse(strPage, out int page))
				{
					returnValue.Page = page;
				}
			}
			//Get Count
			if (httpRequest.QueryString["Count"] != null)
			{
				var strCount = httpRequest.QueryString["Count"];
				if (int.TryParse(strCount, out int count))
				{
					returnValue.Count = count;
				}
			}
			//Get Order
			if (httpRequest.QueryString["Order"] != null)
			{
				var strOrder = httpRequest.QueryString["Order"];
				// Order holds one JSON object with FieldName and Type. A literal JSON null
				// deserializes to null, and the copy below then throws.
				var order = JsonConvert.DeserializeObject<OrderModel>(strOrder);
				returnValue.Order = new OrderModel
				{
					FieldName = order.FieldName,
					Type = order.Type
				};
			}
			//Get Multiple Order
			if (httpRequest.QueryString["MultipleOrders"] != null)
			{
				var strOrder = httpRequest.QueryString["MultipleOrders"];
				var multipleOrders = JsonConvert.DeserializeObject<MultipleOrders>(strOrder);
				// MultipleOrders is a JSON object whose Items list is stored as it is, in the
				// shape GetOrderString accepts.
				returnValue.MultipleOrders = multipleOrders.Items;
			}

			//Get Filters
			if (httpRequest.QueryString["Filters"] != null)
			{
				var strFilters = httpRequest.QueryString["Filters"];
				// Filters arrive as comma-separated JSON objects without brackets, so wrapping
				// them in [ ] turns {a},{b} into the array [{a},{b}].
				strFilters = $"[{strFilters}]";
				var filters = JsonConvert.DeserializeObject<List<FilterModel>>(strFilters);
				returnValue.Filters = filters;
			}

			if (httpRequest.QueryString["GetAll"] != null)
			{
				var strGetall = httpRequest.QueryString["GetAll"];
				// Anything other than true or false, in any letter case, parses as false, so
				// GetAll=yes means not all.
				bool.TryParse(strGetall, out bool isAll);
				returnValue.GetAll = isAll;

				if (returnValue.GetAll)
				{
					// Fetching everything resets paging to the first page, overriding any Page
					// value sent with it.
					returnValue.Page = 1;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Strips spaces and inserts separators before positions 0, 3 and 6, so 1234567890 becomes
		/// (123) 456-7890. Shorter input stops early, e.g. 12345 gives (123) 45, and characters
		/// past the tenth are appended with no further separators. Null or blank input returns an
		/// empty string.
		/// </summary>
		public static string FormatPhoneNumber(string phone)
		{
			var strReturn = new StringBuilder();
			//Remove All space
			phone = phone?.Replace(" ", "").Trim();
			if (!string.IsNullOrEmpty(phone))
			{
				for (var i = 0; i < phone.Length; i++)
				{
					switch (i)
					{
						case 0:
							strReturn.Append("(");
							break;
						case 3:
							strReturn.Append(") ");
							break;
						case 6:
							strReturn.Append("-");
							break;
						default:
							break;
					}
					strReturn.Append(phone[i]);
				}
			}

			return strReturn.ToString();
		}

		/// <summary>
		/// Needs a current HttpContext to map the site root. Reads and parses settings.json on
		/// every call and returns the Value of the first entry whose Name matches exactly. Throws
		/// when the file or the key is missing.
		/// </summary>
		public static string GetSetting(string key)
		{
			string filePath = Path.Combine(HttpContext.Current.Server.MapPath("~"), "settings.json");
			if (File.Exists(filePath))
			{
				//Read text
				var jsonContent = File.ReadAllText(filePath);
				var settings = JsonConvert.DeserializeObject<List<Setting>>(jsonContent);
				var theSetting = settings.Where(s => s.Name == key).FirstOrDefault();
				if (theSetting != null)
				{
					return theSetting.Value;
				}
				throw new Exception("Setting key does not exist.");
			}
			throw new Exception("Setting file does not exist.");

		}

		/// <summary>
		/// Rewrites the whole settings.json: each entry with a matching Name gets the new Value,
		/// and the setting is appended only when no entry matched. The file must already exist.
		/// </summary>
		public static void UpsertSetting(Setting setting)
		{
			string filePath = Path.Combine(HttpContext.Current.Server.MapPath("~"), "settings.json");
			//Read text
			var jsonContent = File.ReadAllText(filePath);
			var settings = JsonConvert.DeserializeObject<List<Setting>>(jsonContent);
			var isExistingKey = false;
			// The loop does not stop at the first match, so duplicate names in the file are all
			// updated.
			for (var i = 0; i < settings.Count; i++)
			{
				if (settings[i].Name == setting.Name)
				{
					settings[i].Value = setting.Value;
					isExistingKey = true;
				}
			}
			if (!isExistingKey)
			{
				settings.Add(setting);
			}
			var output = JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
			File.WriteAllText(filePath, output);
		}

		/// <summary>
		/// Takes one random byte per character from a cryptographic generator and maps it onto 36
		/// uppercase letters and digits by remainder, e.g. byte 40 gives 40 % 36 = 4, the letter E.
		/// Length 0 gives an empty string.
		/// </summary>
		public static string RandomString(int length)
		{
			const string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			using (var random = RandomNumberGenerator.Create())
			{
				var buffer = new byte[length];
				random.GetBytes(buffer);
				return new string(buffer.Select(b => characters[b % characters.Length]).ToArray());
			}
		}

		/// <summary>
		/// Returns the text of the first DescriptionAttribute on the enum member, or the member
		/// name when it has none. A value with no single named member, such as an undefined number,
		/// makes GetField return null, and the next line throws.
		/// </summary>
		public static string GetEnumDescription(this Enum value)
		{
			FieldInfo fi = value.GetType().GetField(value.ToString());
			DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes != null && attributes.Length > 0)
			{
				return attributes[0].Description;
			}
			else
			{
				return value.ToString();
			}
		}

		/// <summary>
		/// Checks each reference against the active database and returns the Value1 column names
		/// whose Value2 has no row in table Key. Value2 is bound as text when ValueQuoteWrap is
		/// set, otherwise as a decimal. A non-quoted value that does not parse is never queried, so
		/// it is reported as missing. An unknown DBSystem returns an empty list.
		/// </summary>
		public static List<string> VerifyForeignKeys(List<KeyWithTwoValuesPair> listForeignKeys)
		{
			try
			{
				var returnStr = new List<string>();
				if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
				{
					using (var dbContext = new SQLEQQueryModels.SQLServerEQQueryEntities())
					{
						foreach (var item in listForeignKeys)
						{
							// The doubled braces survive the first Format as {0}, which SqlQuery
							// then binds to the value. For example, Value1 CustomerId and Key
							// Customers give SELECT CustomerId FROM Customers WHERE CustomerId =
							// {0}.
							var strSQL = "SELECT {0} FROM {1} WHERE {0} = {{0}}";
							var tempSQL = string.Format(strSQL, item.Value1, item.Key);
							var iTempResult = 0;
							if (item.ValueQuoteWrap)
							{
								iTempResult = dbContext.Database.SqlQuery<string>(tempSQL, Convert.ToString(item.Value2)).Count();
							}
							else if (decimal.TryParse(Convert.ToString(item.Value2), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numericValue))
							{
								// Rows are read as int here and as string in the quoted path; only
								// their count is used.
								iTempResult = dbContext.Database.SqlQuery<int>(tempSQL, numericValue).Count();
							}

							// Zero rows means the referenced value does not exist, so that column
							// name is reported.
							if (iTempResult == 0)
							{
								returnStr.Add(item.Value1);
							}
						}
					}

				}
				else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
				{
					using (var dbContext = new MySQLEQQueryEntities())
					{
						foreach (var item in listForeignKeys)
						{
							// Same query shape and parameter binding as the SQL Server branch.
							var strSQL = "SELECT {0} FROM {1} WHERE {0} = {{0}}";
							var tempSQL = string.Format(strSQL, item.Value1, item.Key);
							var iTempResult = 0;
							if (item.ValueQuoteWrap)
							{
								iTempResult = dbContext.Database.SqlQuery<string>(tempSQL, Convert.ToString(item.Value2)).Count();
							}
							else if (decimal.TryParse(Convert.ToString(item.Value2), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numericValue))
							{
								iTempResult = dbContext.Database.SqlQuery<int>(tempSQL, numericValue).Count();
							}

							if (iTempResult == 0)
							{
								returnStr.Add(item.Value1);
							}
						}
					}

				}
				else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
				{
					using (var dbContext = new PostgreSQLEQQueryEntities())
					{
						foreach (var item in listForeignKeys)
						{
							// Same query shape and parameter binding as the SQL Server branch.
							var strSQL = "SELECT {0} FROM {1} WHERE {0} = {{0}}";
							var tempSQL = string.Format(strSQL, item.Value1, item.Key);
							var iTempResult = 0;
							if (item.ValueQuoteWrap)
							{
								iTempResult = dbContext.Database.SqlQuery<string>(tempSQL, Convert.ToString(item.Value2)).Count();
							}
							else if (decimal.TryParse(Convert.ToString(item.Value2), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal numericValue))
							{
								iTempResult = dbContext.Database.SqlQuery<int>(tempSQL, numericValue).Count();
							}

							if (iTempResult == 0)
							{
								returnStr.Add(item.Value1);
							}
						}
					}
				}
				else
				{

				}

				return returnStr;
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// True when the user is linked to the given database and that database is active. Database
		/// errors propagate to the caller.
		/// </summary>
		public static bool VerifyUserDatabase(int databaseId, string userId)
		{
			try
			{
				var databases = ResolveAuthorizedDatabases(userId, databaseId);
				return databases.Count > 0;
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns the active databases linked to the user through the junction table, after
		/// confirming that a user row exists with LockoutEnabled false. An empty id, an unmatched
		/// user or a lockout-enabled user gives an empty list, not an error.
		/// </summary>
		public static List<UserDatabasePermissionScopeItem> GetAssignedDatabases(string userId)
		{
			try
			{
				if (string.IsNullOrEmpty(userId))
				{
					return new List<UserDatabasePermissionScopeItem>();
				}

				if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
				{
					using (var dbContext = new SQLEQQueryModels.SQLServerEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tQQAspNetUsers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							return new List<UserDatabasePermissionScopeItem>();
						}


						// Fetch allowed databases dynamically from the junction table
						return dbContext.tQQUserDatabases
							.Join(dbContext.tQQDatabases, ud => ud.DatabaseId, db => db.DatabaseId, (ud, db) => new { ud, db })
							.Where(x => x.ud.UserId == userId && x.db.IsActive)
							.Select(x => new UserDatabasePermissionScopeItem
							{
								DatabaseId = x.db.DatabaseId,
								DatabaseName = x.db.Database,
								Schema = x.db.Schema
							}).ToList();
					}
				}

				// The MySQL projection does not read a schema from the database row; it sets
				// Schema to an empty string.
				if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
				{
					using (var dbContext = new MySQLEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tqqaspnetusers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							return new List<UserDatabasePermissionScopeItem>();
						}


						// Fetch allowed databases dynamically from the junction table
						return dbContext.tqquserdatabases
							.Join(dbContext.tqqdatabases, ud => ud.DatabaseId, db => db.DatabaseId, (ud, db) => new { ud, db })
							.Where(x => x.ud.UserId == userId && x.db.IsActive)
							.Select(x => new UserDatabasePermissionScopeItem
							{
								DatabaseId = x.db.DatabaseId,
								DatabaseName = x.db.Database,
								Schema = string.Empty
							}).ToList();

					}
				}

				if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
				{
					using (var dbContext = new PostgreSQLEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tQQAspNetUsers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							return new List<UserDatabasePermissionScopeItem>();
						}

						// Fetch allowed databases dynamically from the junction table
						return dbContext.tQQUserDatabases
							.Join(dbContext.tQQDatabases, ud => ud.DatabaseId, db => db.DatabaseId, (ud, db) => new { ud, db })
							.Where(x => x.ud.UserId == userId && x.db.IsActive)
							.Select(x => new UserDatabasePermissionScopeItem
							{
								DatabaseId = x.db.DatabaseId,
								DatabaseName = x.db.Database,
								Schema = x.db.Schema
							}).ToList();
					}
				}
				// Reached only when DBSystem matches none of the three systems.
				return new List<UserDatabasePermissionScopeItem>();
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns every authorized database when no id is requested, otherwise only the entries
		/// with that DatabaseId, so callers can test Count to decide access.
		/// </summary>
		public static List<UserDatabasePermissionScopeItem> ResolveAuthorizedDatabases(string userId, int? requestedDatabaseId = null)
		{
			try
			{
				// Delegate to GetAssignedDatabases, which already filters by UserId and IsActive.
				var assigned = GetAssignedDatabases(userId);
				if (!requestedDatabaseId.HasValue)
				{
					return assigned;
				}

				return assigned.Where(s => s.DatabaseId == requestedDatabaseId.Value).ToList();
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Reads CommandName, DatabaseId, Id and Parameters from the query string. Empty or
		/// non-integer values keep the model defaults, and Parameters uses the same bracket
		/// wrapping as Filters in GetQueryModel.
		/// </summary>
		public static ParameterModel GetParameterModel(HttpRequest httpRequest)
		{
			var returnValue = new ParameterModel();

			if (httpRequest.QueryString["CommandName"] != null)
			{
				var strCommandName = httpRequest.QueryString["CommandName"];
				if (!string.IsNullOrEmpty(strCommandName)) returnValue.CommandName = strCommandName;
			}

			if (httpRequest.QueryString["DatabaseId"] != null)
			{
				var strDatabaseId = httpRequest.QueryString["DatabaseId"];
				if (int.TryParse(strDatabaseId, out int databaseId)) returnValue.DatabaseId = databaseId;
			}

			if (httpRequest.QueryString["Id"] != null)
			{
				var strId = httpRequest.QueryString["Id"];
				if (int.TryParse(strId, out int paramId)) returnValue.Id = paramId;
			}

			//Get Filters
			if (httpRequest.QueryString["Parameters"] != null)
			{
				var strFilters = httpRequest.QueryString["Parameters"];
				strFilters = $"[{strFilters}]";
				var filters = JsonConvert.DeserializeObject<List<PELRIMEXParameter>>(strFilters);
				returnValue.Parameters = filters;
			}



			return returnValue;
		}

		/// <summary>
		/// Confirms that the user exists with LockoutEnabled false, then checks whether any
		/// user-role row has the column named after the role at or above the numeric level. An
		/// unknown or lockout-enabled user throws rather than returning false, and an unknown
		/// DBSystem returns false.
		/// </summary>
		public static bool VerifyUserRole(string userId, Constants.PELRIMEXRole role, Constants.PELRIMEXPermissionLevel level)
		{
			try
			{
				if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
				{
					using (var dbContext = new SQLEQQueryModels.SQLServerEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tQQAspNetUsers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							throw new Exception("User Id is not found or inactive.");
						}

						// The role enum name becomes a column name and the level becomes its
						// integer value. For example, a member named Reports at level value 2
						// gives UserId = @0 AND Reports >= 2, with userId bound to @0 by Dynamic
						// LINQ.
						var strFilters = $"UserId = @0 AND {role.ToString()} >= {((int)level).ToString()}";

						var result = dbContext.tQQAspNetUserRoles.Where(strFilters, userId).ToList();
						return result.Count > 0;

					}
				}
				else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
				{
					using (var dbContext = new MySQLEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tqqaspnetusers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							throw new Exception("User Id is not found or inactive.");
						}

						var strFilters = $"UserId = @0 AND {role.ToString()} >= {((int)level).ToString()}";

						var result = dbContext.tqqaspnetuserroles.Where(strFilters, userId).ToList();
						return result.Count > 0;

					}
				}
				else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
				{
					using (var dbContext = new PostgreSQLEQQueryEntities())
					{
						// Check that the user exists and is not locked out
						var user = dbContext.tQQAspNetUsers
							.Where(s => s.Id == userId && !s.LockoutEnabled)
							.FirstOrDefault();

						if (user == null)
						{
							throw new Exception("User Id is not found or inactive.");
						}

						var strFilters = $"UserId = @0 AND {role.ToString()} >= {((int)level).ToString()}";

						var result = dbContext.tQQAspNetUserRoles.Where(strFilters, userId).ToList();
						return result.Count > 0;

					}
				}
				else
				{
					return false;
				}

			}
			catch (Exception ex)
			{
				throw;
			}

		}

		/// <summary>
		/// Only DatabaseId is read; a missing or non-integer value leaves the model default.
		/// </summary>
		public static CommonPELRIMEXRequestModel GetCommonPELRIMEXModel(HttpRequest httpRequest)
		{
			var returnValue = new CommonPELRIMEXRequestModel();

			if (httpRequest.QueryString["DatabaseId"] != null)
			{
				var strDatabaseId = httpRequest.QueryString["DatabaseId"];
				if (int.TryParse(strDatabaseId, out int databaseId)) returnValue.DatabaseId = databaseId;
			}

			return returnValue;
		}

		/// <summary>
		/// Maps nonzero random bytes (1 to 255) by remainder onto 36 characters, digits first,
		/// unlike RandomString. It then prepends prefix, so prefix INV- with length 4 gives INV-
		/// followed by four characters.
		/// </summary>
		public static string CreateRandomString(int length, string prefix)
		{
			using (RNGCryptoServiceProvider cryptoRNG = new RNGCryptoServiceProvider())
			{
				byte[] tokenBuffer = new byte[length];
				cryptoRNG.GetNonZeroBytes(tokenBuffer);
				char[] characters = new char[length];
				char[] charactersInput = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
				int charactersLength = charactersInput.Length;
				for (int i = 0; i < length; i++)
				{
					characters[i] = charactersInput[tokenBuffer[i] % charactersLength];
				}
				string token = new string(characters);
				return prefix + token;

			}

		}

		/// <summary>
		/// Decodes the bytes as text with StreamReader's default UTF-8, honouring a byte order mark
		/// if present. No Base64 decoding takes place, and a null array throws.
		/// </summary>
		public static string ReadTextFromBinary(Byte[] base64Data)
		{
			try
			{
				using (MemoryStream dataStream = new MemoryStream(base64Data))
				{
					using (StreamReader reader = new StreamReader(dataStream))
					{
						string records = reader.ReadToEnd();
						return records;
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Logs the exception with the current request's URL, user id and body, then tries to store
		/// it through an IErrorLoggerService taken from Web API's dependency resolver. Returns the
		/// messages of the exception and every inner exception, joined with separator. Needs a
		/// current HttpContext with an OWIN context.
		/// </summary>
		public static string GetAllMessages(this Exception ex, string separator = "\r\nInnerException:")
		{

			var request = HttpContext.Current.Request;
			dynamic dynRequest = new ExpandoObject();
			dynRequest.Url = request.Url;
			dynRequest.UserId = System.Web.HttpContextExtensions.GetOwinContext(request).Authentication.User.Identity.GetUserId();
			var readStream = new StreamReader(request.InputStream);
			var text = readStream.ReadToEnd();
			dynRequest.RequestFromPost = text;
			dynRequest.Exception = ex;
			log.Error(dynRequest);

			// Persist to structured error log for the Error Logs UI
			try
			{
				var errorLogger = GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IErrorLoggerService)) as IErrorLoggerService;
				if (errorLogger != null)
				{
					string correlationId = HttpContext.Current?.Request?.Headers["X-Correlation-Id"];
					// Waits for the async logger to finish before the message is built. A failure
					// here is caught below and only logged, so the caller still gets its message.
					errorLogger.LogExceptionAsync(ex, HttpContext.Current, correlationId).GetAwaiter().GetResult();
				}
			}
			catch (Exception logEx)
			{
				// Never let the logging mechanism break the app
				log.Error("Failed to persist exception to tQQErrorLog", logEx);
			}

			string fullMessage;
			if (ex.InnerException == null)
			{
				fullMessage = ex.Message;
			}
			else
			{
				// Recursion walks the InnerException chain, e.g. outer A with inner B gives "A
				// <separator> B" with single spaces around the separator. Because each level calls
				// GetAllMessages, logging and persisting run once per level.
				fullMessage = string.Format("{0} {1} {2}", ex.Message, separator, GetAllMessages(ex.InnerException, separator));
			}

			// Inject a diagnostic remediation hint for common database orphaned user issues
			if (fullMessage.Contains("is not able to access the database") && 
				fullMessage.Contains("under the current security context"))
			{
				fullMessage += " [Action Required] The database user 'PELRIMEXUser' may be missing or orphaned in the target database. Please go to Manage Databases, select the affected database, and run 'Maintain Permissions' to fix this issue.";
			}

			return fullMessage;
		}

		/// <summary>
		/// Returns the identifier quote pair for the active database: square brackets for SQL
		/// Server, backticks for MySQL and double quotes for PostgreSQL. Returns null when DBSystem
		/// matches none of them, so callers must handle null.
		/// </summary>
		public static GetObjectWrapperCharacter GetObjectWrapperChar()
		{
			if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
			{
				var returnValue = new GetObjectWrapperCharacter("[", "]", Constants.DBSystemName.MSSQL);
				return returnValue;
			}
			else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
			{
				var returnValue = new GetObjectWrapperCharacter("`", "`", Constants.DBSystemName.MySQL);
				return returnValue;
			}
			else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.PostgreSQL)
			{
				var returnValue = new GetObjectWrapperCharacter("\"", "\"", Constants.DBSystemName.PostgreSQL);
				return returnValue;
			}
			else
			{
				return null;
			}

		}

		/// <summary>
		/// Sends a GET and returns true whenever any response arrives, whatever its status code.
		/// Only an exception, such as an invalid URI or a failed connection, makes it return false.
		/// </summary>
		public static async Task<bool> CheckValidUrl(string url)
		{
			if (string.IsNullOrEmpty(url)) return false;
			var handler = new HttpClientHandler();

			var client = new HttpClient(handler);

			try
			{
				using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
				{
					using (var response = await client.SendAsync(msg))
					{
						//Do nothing to consume all disposables
					}
				}
			}
			catch (Exception ex)
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Checks the pattern only and makes no request. IsMatch finds the pattern anywhere in the
		/// text, so surrounding words do not stop a match, and the empty scheme alternative lets
		/// text starting with :// match.
		/// </summary>
		public static bool IsValidURL(string URL)
		{
			if (string.IsNullOrEmpty(URL)) return false;
			var pattern = @"(http|https|ftp|)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])*(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_]*)?([a-zA-Z0-9\-\?\,\'\/\+&%\$#_]+)";
			Regex reg = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			return reg.IsMatch(URL);
		}

		/// <summary>
		/// Sends one ICMP echo to a fixed address with a 3000 ms timeout. A status other than
		/// Success, or any exception, returns false.
		/// </summary>
		public static bool IsInternetAvailable()
		{
			try
			{
				using (var myPing = new Ping())
				{
					PingReply reply = myPing.Send("8.8.8.8", 3000);
					return reply != null && reply.Status == IPStatus.Success;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

	}
}
