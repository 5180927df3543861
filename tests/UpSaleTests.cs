/*
 * End-to-end xUnit tests for upsale.aspx. Each test seeds Visits, Orders and BillingInfo directly
 * in the site's SQLite file and builds the encrypted vid, oid and eoid query. It then loads the
 * page and posts its buttons, checking the redirect, the hidden fields, the alerts and the rows
 * written to InvoiceDetails, PageVisits and ErrorLog. xUnit creates a new instance for each test,
 * so cookies and session last only within a single test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Xunit;

// Drives the page that ./run.sh serves, as a browser does, and reads back what it wrote to the site's database.
public class UpSaleTests
{
	const string Site = "http://127.0.0.1:8080/";
	/// <summary>
	/// The path climbs four folders from the test output directory to the site's src/App_Data.
	/// </summary>
	static readonly string Db = "Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/App_Data/site.db");

	readonly CookieContainer cookies = new CookieContainer();
	readonly HttpClient client;
	string url, page;

	public UpSaleTests()
	{
		// Redirects are not followed, so each test can read the Location header itself.
		client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });
		// CheckReferrer sends any request without a same-host Referer to the root, so every
		// request carries one by default.
		client.DefaultRequestHeaders.Referrer = new Uri(Site + "order.aspx");
	}

	static object Sql(string sql)
	{
		using (SqliteConnection cn = new SqliteConnection(Db))
		{
			cn.Open();
			// Inserts that end in last_insert_rowid() return the new id as a long.
			return new SqliteCommand(sql, cn).ExecuteScalar();
		}
	}

	// as the order page before this one encrypts vid, oid and eoid
	static string Enc(object value)
	{
		byte[] b = Encoding.UTF8.GetBytes(value.ToString());
		// This must match Encryption64's key and IV, with the default CBC mode and PKCS7 padding,
		// so that the page's Decrypt gets the text back.
		b = new DESCryptoServiceProvider().CreateEncryptor(Encoding.UTF8.GetBytes("#!$z73@*"), new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF }).TransformFinalBlock(b, 0, b.Length);
		// Base64 may contain +, / and =, so it is escaped to survive in the query string.
		return Uri.EscapeDataString(Convert.ToBase64String(b));
	}

	static string NewOrder(out long visit, out long order)
	{
		// Every call inserts new rows, so tests never share a visit or an order; eoid is the order
		// id prefixed with E.
		visit = (long)Sql("INSERT INTO Visits (PID, VersionID, AffID) VALUES ('P9', 'V1', 'A5'); SELECT last_insert_rowid();");
		order = (long)Sql("INSERT INTO Orders DEFAULT VALUES; SELECT last_insert_rowid();");
		Sql("INSERT INTO BillingInfo VALUES (" + visit + ", '531ad809eff82afd43d46e9f54c9c6c0')");
		return "vid=" + Enc(visit) + "&oid=" + Enc(order) + "&eoid=" + Enc("E" + order);
	}

	static object Details(long order)
	{
		// group_concat gives "37" for one detail and "37,38" for two, and DBNull when there are
		// none.
		return Sql("SELECT group_concat(ProductID) FROM InvoiceDetails WHERE OrderID = " + order);
	}

	HttpResponseMessage Get(string query)
	{
		// url and page keep the last response, so Click can post back to the same address with
		// that page's hidden fields.
		url = Site + "upsale.aspx?" + query;
		HttpResponseMessage r = client.GetAsync(url).Result;
		page = r.Content.ReadAsStringAsync().Result;
		return r;
	}

	string Click(string button)
	{
		// Gathers the hidden ASP.NET fields, such as __VIEWSTATE, that the page needs to accept
		// the postback.
		var form = Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
		// btnNo is posted under its own name as a submit button; the link buttons go in
		// __EVENTTARGET instead, as __doPostBack sends them.
		form[button == "btnNo" ? button : "__EVENTTARGET"] = button;
		HttpResponseMessage r = client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
		page = r.Content.ReadAsStringAsync().Result;
		// Null when the page answers without a redirect, as it does when it shows an alert.
		return r.Headers.Location?.OriginalString;
	}

	[Fact]
	public void OpenSetsFieldsTracksVisitAndShowsPixel()
	{
		// The pixel row is matched by the visit's PID P9 and the page name UpSale, and its
		// placeholders should come back filled in.
		Sql("INSERT INTO Pixels VALUES ('P9', 'UpSale', '<img src=\"px?o={OrderID}&a={AffID}\">')");
		Get(NewOrder(out long visit, out long order));
		Assert.Matches("id=\"hVisitID\"[^>]*value=\"" + visit + "\"", page);
		Assert.Matches("id=\"hPageID\"[^>]*value=\"214\"", page);
		Assert.Contains("<img src=\"px?o=" + order + "&a=A5\">", page);
		Assert.Equal(1L, Sql("SELECT COUNT(*) FROM PageVisits WHERE PageID = 214 AND VisitID = " + visit));
	}

	[Theory]
	[InlineData("lbtYes40", "37", 1)]
	[InlineData("lbtYesSave", "38", 2)]
	public void YesAddsInvoiceDetailAndGoesToThank(string button, string product, int msid)
	{
		string query = NewOrder(out _, out long order);
		Get(query + "&tm=1&x=y");
		// Case is ignored; the original query, including extras such as x=y, is kept, and msid is
		// 1 or 2 depending on the button.
		Assert.Equal("/Thank.aspx?fpid=214&" + query + "&msid=" + msid + "&tm=1&x=y", Click(button), true);
		Assert.Equal(product, Details(order));
	}

	[Fact]
	public void NoGoesToThankWithoutInvoiceDetail()
	{
		string query = NewOrder(out _, out long order) + "&tm=1";
		Get(query);
		Assert.Equal("/thank.aspx?fpid=214&" + query, Click("btnNo"), true);
		// DBNull shows that no InvoiceDetails row was added.
		Assert.Equal(DBNull.Value, Details(order));
	}

	[Fact]
	public void VisitFallsBackToCookieWhenVidDoesNotDecrypt()
	{
		// "garbage" is not valid base64, so the page should fall back to the visit id in this
		// cookie.
		cookies.Add(new Cookie("tclp_c_v_ID", "4242", "/", "127.0.0.1"));
		Get("vid=garbage&tm=1");
		Assert.Matches("id=\"hVisitID\"[^>]*value=\"4242\"", page);
	}

	[Fact]
	public void SecondYesInSessionAddsNoSecondDetail()
	{
		string query = NewOrder(out _, out long order) + "&tm=1";
		Get(query);
		Click("lbtYes40");
		Get(query);
		Assert.StartsWith("/Thank.aspx", Click("lbtYesSave"));
		// Both clicks share one session, so the second Yes still redirects but only the first
		// product, 37, is recorded.
		Assert.Equal("37", Details(order));
	}

	[Fact]
	public void DeclinedChargeAllowsThreeTriesAndAddsNoDetail()
	{
		// Without tm, the Yes click charges through CreateUpSellOrder, which always returns
		// Failure; the third failure changes the alert text.
		Get(NewOrder(out _, out long order));
		foreach (string alert in new[] { "Please try again.", "Please try again.", "declined too many times" })
		{
			Assert.Null(Click("lbtYes40"));
			Assert.Matches("alert\\('[^']*" + alert, page);
		}
		Assert.Equal(DBNull.Value, Details(order));
	}

	[Fact]
	public void NoOrderGivesGeneralErrorAndRecordsIt()
	{
		// Counting before and after separates this test's error row from the rows already in the
		// table.
		long errors = (long)Sql("SELECT COUNT(*) FROM ErrorLog");
		// With no oid or eoid, the Yes click should fail and write one ErrorLog row.
		Get("vid=" + Enc(1) + "&tm=1");
		Assert.Null(Click("lbtYes40"));
		Assert.Contains("alert('An error occurred while processing your order", page);
		Assert.Equal(errors + 1, Sql("SELECT COUNT(*) FROM ErrorLog"));
	}

	[Theory]
	[InlineData(null)]
	[InlineData("http://elsewhere.example/order.aspx")]
	public void VisitorFromElsewhereIsSentAway(string referrer)
	{
		// null removes the Referer and the other value names a foreign host; both should be
		// redirected to the root.
		client.DefaultRequestHeaders.Referrer = referrer == null ? null : new Uri(referrer);
		Assert.Equal("/", Get(NewOrder(out _, out _)).Headers.Location.OriginalString);
	}
}
