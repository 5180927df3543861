/*
 * Static helpers for a web page: request checks, cookies, app settings, and reads and writes
 * against a SQLite database. Every query goes through Select or Execute. Each of these opens a
 * fresh connection from the "Site" connection string and binds its arguments by position as @p0,
 * @p1 and so on through Command. Each SQL text must therefore number its placeholders in the order
 * the arguments are passed.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Web;
using Mono.Data.Sqlite;

public static class Functions
{
	public static bool IsTestMode(HttpRequest request)
	{
		// Any tm value counts, even an empty one; only a query string with no tm key at all gives
		// false.
		return request.QueryString["tm"] != null;
	}

	public static void CheckReferrer(HttpRequest request, HttpResponse response)
	{
		// A missing Referer, or one from another host, sends the visitor to the site root;
		// Redirect ends the response, so the caller's code after this call does not run.
		if (request.UrlReferrer == null || request.UrlReferrer.Host != request.Url.Host)
			response.Redirect("~/");
	}

	public static void DisableDropOffCookie(HttpResponse response)
	{
		response.Cookies.Add(new HttpCookie("tclp_c_dropoff", "0"));
	}

	public static void SavePurchaseCookie()
	{
		HttpContext.Current.Response.Cookies.Add(new HttpCookie("tclp_c_purchase", "1"));
	}

	public static string GetCookieValue(HttpRequest request, string name)
	{
		HttpCookie cookie = request.Cookies[name];
		return cookie == null ? string.Empty : cookie.Value;
	}

	public static string GetAppSettingValue(string key)
	{
		return ConfigurationManager.AppSettings[key];
	}

	public static string GetErrorMsg(string key)
	{
		return GetAppSettingValue(key);
	}

	public static DataTable GetVisitInfo(int visitID)
	{
		return Select("SELECT * FROM Visits WHERE VisitID = @p0", visitID);
	}

	public static DataTable GetOrderInfo(int orderID)
	{
		return Select("SELECT * FROM Orders WHERE OrderID = @p0", orderID);
	}

	public static DataTable GetBillingInfoByVisit(int visitID)
	{
		return Select("SELECT * FROM BillingInfo WHERE VisitID = @p0", visitID);
	}

	public static void TrackPageVisit(int visitID, int pageID, NameValueCollection queryString)
	{
		// The insert names no columns, so PageVisits must have exactly these four columns in this
		// order.
		Execute("INSERT INTO PageVisits VALUES (@p0, @p1, @p2, datetime('now'))", visitID, pageID, queryString.ToString());
	}

	public static string CallPixelWithOrderID(string pid, string pageName, string versionID, int visitID, string affID, string orderID)
	{
		// Only the first matching row is used; when no row matches, the page gets an empty string.
		DataTable dt = Select("SELECT Code FROM Pixels WHERE PID = @p0 AND PageName = @p1", pid, pageName);
		if (dt.Rows.Count == 0)
			return string.Empty;

		// Replacements are literal and case-sensitive: "o={OrderID}" with orderID "57" becomes
		// "o=57", and a null orderID or affID removes its placeholder.
		return dt.Rows[0]["Code"].ToString().Replace("{OrderID}", orderID).Replace("{PID}", pid)
			.Replace("{VersionID}", versionID).Replace("{VisitID}", visitID.ToString()).Replace("{AffID}", affID);
	}

	public static long InsertNewInvoiceDetail(int orderID, int productID, string productName, string crmOrderID)
	{
		try
		{
			// ExecuteScalar returns the first column of the last statement's single row, which
			// here is the new row's id.
			return Convert.ToInt64(Execute("INSERT INTO InvoiceDetails (OrderID, ProductID, ProductName, CRMOrderID) VALUES (@p0, @p1, @p2, @p3); SELECT last_insert_rowid();",
				orderID, productID, productName, crmOrderID));
		}
		catch (Exception)
		{
			// Any failure, including a database error, comes back as 0 rather than as an
			// exception.
			return 0;
		}
	}

	public static void SendException(string page, int number, Exception ex, string message)
	{
		Execute("INSERT INTO ErrorLog VALUES (@p0, @p1, @p2, @p3, datetime('now'))", page, number, ex.ToString(), message);
	}

	private static DataTable Select(string sql, params object[] args)
	{
		DataTable dt = new DataTable();
		using (SqliteConnection cn = Open())
			new SqliteDataAdapter(Command(cn, sql, args)).Fill(dt);
		return dt;
	}

	private static object Execute(string sql, params object[] args)
	{
		using (SqliteConnection cn = Open())
			return Command(cn, sql, args).ExecuteScalar();
	}

	private static SqliteConnection Open()
	{
		// If no "Site" connection string exists, the indexer gives null and this line throws
		// NullReferenceException.
		SqliteConnection cn = new SqliteConnection(ConfigurationManager.ConnectionStrings["Site"].ConnectionString);
		cn.Open();
		return cn;
	}

	private static SqliteCommand Command(SqliteConnection cn, string sql, object[] args)
	{
		SqliteCommand cmd = new SqliteCommand(sql, cn);
		for (int i = 0; i < args.Length; i++)
			cmd.Parameters.AddWithValue("@p" + i, args[i]);
		return cmd;
	}
}
