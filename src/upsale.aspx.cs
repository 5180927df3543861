/*
 * Runs the post-purchase upsell page: on first load it works out the visit ID, order ID and
 * external order ID from session, encrypted query values or a cookie and keeps them in ViewState
 * and hidden fields, then records the page visit and renders the tracking pixel. The two accept
 * buttons share one flow: UpdateCRM places the upsell with the order service and sets
 * CRMExternalOrderID, InsertNewInvoiceDetail then records the chosen product against that ID, and
 * the visitor is redirected to the thank-you page with the original query values. The decline
 * button skips all order work and redirects straight away. Session["GotDotexUpsale"] stops a
 * second purchase once one has gone through.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.VisualBasic;
using api.orderpro.com.services._2011._04.types;

public partial class UpSale : System.Web.UI.Page
{
	/// <summary>
	/// Page identifier sent to visit tracking, written to hPageID, and forwarded as fpid on every
	/// redirect to the thank-you page.
	/// </summary>
	public int iPageID = 214;
	/// <summary>
	/// Filled by UpdateCRM when the order service accepts the upsell, and read in the same request
	/// by InsertNewInvoiceDetail. A new page instance serves each request, so the value does not
	/// carry across postbacks. In test mode UpdateCRM is skipped and the field stays empty.
	/// </summary>
	public string CRMExternalOrderID = string.Empty;

	/// <summary>
	/// All set-up runs only on the first GET; postbacks rely on the ViewState values stored here,
	/// which the click handlers and UpdateCRM read back.
	/// </summary>
	protected void Page_Load(object sender, EventArgs e)
	{
		if (!Page.IsPostBack)
		{
			if (!Functions.IsTestMode(Request))
				Functions.CheckReferrer(Request, Response);

			#region Save Session in a viewstate
			// Copies the session ID into ViewState and a hidden field so it goes out with the
			// rendered page.
			ViewState["SessionID"] = Session.SessionID;
			hSessionID.Value = ViewState["SessionID"].ToString();
			#endregion

            Functions.DisableDropOffCookie(Response);

			#region Save visitid - first try in session, second in query string, third in cookie
			// The visit ID is taken from the first source that has one: the session, then the
			// encrypted "vid" query value, then a cookie.
			if (Session["VisitID"] != null)
			{
				ViewState["VisitID"] = Session["VisitID"];
				hVisitID.Value = Session["VisitID"].ToString();
			}
			else
			{
				string sVisitID = "";
				string sTmpVisitID = "";

				#region Visit ID passed inside query string value
				if (Request.QueryString["vid"] != null)
				{
					if (Request.QueryString["vid"].Length > 0)
						sVisitID = Request.QueryString["vid"];
				}

				// "vid" is encrypted; a value that decrypts to something non-numeric is stored as
				// 0, which sends the code on to the cookie fallback below.
				if (sVisitID.Length > 0)
				{
					Encryption64 oDecrypt = new Encryption64();

					sTmpVisitID = oDecrypt.Decrypt(sVisitID, Functions.GetAppSettingValue("DESKey"));

					if (Information.IsNumeric(sTmpVisitID))
					{
						Session["VisitID"] = sTmpVisitID;
						ViewState["VisitID"] = sTmpVisitID;
						hVisitID.Value = sTmpVisitID;
					}
					else
					{
						Session["VisitID"] = 0;
						ViewState["VisitID"] = 0;
						hVisitID.Value = "0";
					}
				}
				#endregion

				#region Visit ID passed inside a cookie
				// When neither session nor "vid" supplied a value, ViewState["VisitID"] is still
				// null, and Convert.ToInt32(null) returns 0, so this branch also covers the case
				// where no "vid" was given at all.
				if (Convert.ToInt32(ViewState["VisitID"]) == 0)
				{
					string cookieValue = Functions.GetCookieValue(Request,"tclp_c_v_ID");

					if (cookieValue != string.Empty)
					{
						Session["VisitID"] = cookieValue;
						ViewState["VisitID"] = cookieValue;
						hVisitID.Value = cookieValue;
					}
					else
					{
						Session["VisitID"] = 0;
						ViewState["VisitID"] = 0;
						hVisitID.Value = "0";
					}
				}
				#endregion
			}
			#endregion
            
			#region try to read order id from query string
			// Defaults to 0 so the click handlers see "no order" unless a valid "oid" is decrypted
			// below.
			ViewState["iOrderID"] = 0;

			string soid = "";

			if (Request.QueryString["oid"] != null)
			{
				if (Request.QueryString["oid"].Length > 0)
					soid = Request.QueryString["oid"];
			}

			if (soid.Length > 0)
			{
				Encryption64 oDecrypt = new Encryption64();
				// Stores the decrypted text as-is. The click handlers later read it with
				// Convert.ToInt32; text that does not parse throws there and ends up in their
				// catch block.
				ViewState["iOrderID"] = oDecrypt.Decrypt(soid, Functions.GetAppSettingValue("DESKey"));

				if (Information.IsNumeric(ViewState["iOrderID"]))
				{
					DataTable dt = Functions.GetOrderInfo(Convert.ToInt32(ViewState["iOrderID"]));

					if (dt.Rows.Count > 0)
					{
						DataTable dtInfo = Functions.GetBillingInfoByVisit(Convert.ToInt32(ViewState["VisitID"]));

						if (dtInfo.Rows.Count > 0)
						{
							EncryptionRC4 oRCDecrypt = new EncryptionRC4();
							// Decrypts the stored card value for this visit and takes its last
							// four characters with Strings.Right.
							string cc = oRCDecrypt.Decrypt(dtInfo.Rows[0]["UserIDKey"].ToString(), oRCDecrypt.EncKey);
							string last4Digit = Strings.Right(cc, 4);
						}
					}
				}
			}
			#endregion

			#region try to read order id from query string
			// An empty string here makes UpdateCRM return the ValidationUpsaleRespi message
			// instead of calling the order service.
			ViewState["extOrderID"] = string.Empty;

			string sExternalOrderID = string.Empty;

			if (Request.QueryString["eoid"] != null)
			{
				if (Request.QueryString["eoid"].Length > 0)
				{
					sExternalOrderID = Request.QueryString["eoid"];
					Encryption64 oDecrypt = new Encryption64();
					ViewState["extOrderID"] = oDecrypt.Decrypt(sExternalOrderID, Functions.GetAppSettingValue("DESKey"));
				}
			}
			#endregion

			hPageID.Value = iPageID.ToString();

			// Records the visit for this page, passing the full query string along with it.
			Functions.TrackPageVisit(Convert.ToInt32(ViewState["VisitID"]), iPageID, Request.QueryString);
			Functions.SavePurchaseCookie();

			#region Pixel code

			// The pixel is only built for a known visit whose visit record has a PID. In test mode
			// it is built only when "tm" is "pixel", and Page_Load returns straight after it.
			if (ViewState["VisitID"].ToString() != "0")
			{

				DataTable dt = Functions.GetVisitInfo(Convert.ToInt32(ViewState["VisitID"]));

				if (dt.Rows.Count > 0)
				{
					if (!String.IsNullOrEmpty(dt.Rows[0]["PID"].ToString()))
					{
						if (Functions.IsTestMode(Request))
						{
							if (Request.QueryString["tm"].ToLower() == "pixel")
							{
								// The order ID passed here is the decrypted ViewState value, or 0
								// when no "oid" was given.
								string sPixelValue = Functions.CallPixelWithOrderID(dt.Rows[0]["PID"].ToString(), "UpSale", dt.Rows[0]["VersionID"].ToString(), Convert.ToInt32(ViewState["VisitID"]), dt.Rows[0]["AffID"].ToString(), ViewState["iOrderID"].ToString());
								ltrPixel.Text = sPixelValue;
								return;
							}
						}
						else
						{
							string sPixelValue = Functions.CallPixelWithOrderID(dt.Rows[0]["PID"].ToString(), "UpSale", dt.Rows[0]["VersionID"].ToString(), Convert.ToInt32(ViewState["VisitID"]), dt.Rows[0]["AffID"].ToString(), ViewState["iOrderID"].ToString());
							ltrPixel.Text = sPixelValue;
						}
					}
				}
			}
			#endregion
		}
	}

	/// <summary>
	/// Handles acceptance of the first upsell offer: it places the order with the service using the
	/// UpSellSingleSPID sales process, records product 37, and redirects with msid=1. Any error is
	/// shown as an alert and the visitor stays on the page.
	/// </summary>
	protected void lbtYes40_Click(object sender, EventArgs e)
	{
		String sURL = "";
		String sErrMsg = "";

		try
		{
			if (Convert.ToInt32(ViewState["iOrderID"]) > 0)
			{
				// Once an upsell has gone through, this flag skips the CRM call and the invoice
				// insert, so clicking again only rebuilds the redirect URL.
				if (Session["GotDotexUpsale"] == null)
				{
					#region get sale processs ID
					// In test mode the order service is never called; only the local invoice
					// detail is written, with an empty external order ID.
					if (!Functions.IsTestMode(Request))
					{
                        string sSalesProcessID = Functions.GetAppSettingValue("UpSellSingleSPID");
						Int32 iSalesProcessID = 0;

						if (!String.IsNullOrEmpty(sSalesProcessID))
						{
							// When the setting is not numeric, TryParse leaves iSalesProcessID at
							// 0, and the next block reports that as a parse error.
							Int32.TryParse(sSalesProcessID, out iSalesProcessID);
						}
						else
						{
							sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
							Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Wrong Sale Process ID from config file!");
						}
                        
						if (sErrMsg.Length == 0)
						{
							if(iSalesProcessID!=0)
							{
								sErrMsg = UpdateCRM(iSalesProcessID);
							}
							else
							{
								sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
								Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Cannot parse Sale Process ID value");
							}
						}
					}                   
					#endregion

					#region if there are no errors in sales process
					if (sErrMsg.Length == 0)
					{
						Int32 iOrderID = Convert.ToInt32(ViewState["iOrderID"]);
                        Int32 iProductID = 37;
                        String sProductName = "Detox Berries - 64% off";

						// Must run after UpdateCRM, since it reads the CRMExternalOrderID that
						// UpdateCRM has just set. A result of 0 or less is treated as failure.
						long iInvoiceDetailID = Functions.InsertNewInvoiceDetail(iOrderID, iProductID, sProductName, CRMExternalOrderID );
						if (iInvoiceDetailID <= 0)
						{
							sErrMsg = "An error occurred while trying to process your order. Please try again.";
							Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Insert invoice detail not success!");
						}
					} 
					#endregion
				}

				#region create url with all parameters
				// Forwards the visitor's original encrypted vid, oid and eoid values, not the
				// decrypted ViewState copies.
				sURL = "Thank.aspx?fpid=" + iPageID.ToString() +
					"&vid=" + HttpUtility.UrlEncode(Request.QueryString["vid"]) +
					"&oid=" + HttpUtility.UrlEncode(Request.QueryString["oid"]) +
					"&eoid=" + HttpUtility.UrlEncode(Request.QueryString["eoid"]) +
					"&msid=1";
				#endregion
			}
			else
			{
				#region viewstate('iorderid')=0
				sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
				Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Cannot find order ID - viewstate('iorderid')=0");
				#endregion
			}
		}
		catch (Exception ex)
		{
			sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
			Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, ex, "");
		}

		#region add all non processed querystring keys
		Int32 i;
		// Adds every other query key, so extra parameters reach the thank-you page; on the error
		// path sURL is left unused.
		for (i = 0; i <= Request.QueryString.Count - 1; i++)
		{
			if (Request.QueryString.GetKey(i) != "vid" && Request.QueryString.GetKey(i) != "fpid"
				&& Request.QueryString.GetKey(i) != "oid" && Request.QueryString.GetKey(i) != "eoid")
			{
				sURL += "&" + Request.QueryString.GetKey(i) + "=" + HttpUtility.UrlEncode(Request.QueryString.Get(i));
			}
		}
		#endregion

		if (sErrMsg.Length == 0)
		{
			if (sURL.Length > 0)
			{
				//setting session for back from Thank.aspx
				Session["RefPage"] = 1;
				Session["GotDotexUpsale"] = true;
				// Response.Redirect(string) ends the request, so the redirect only fires when
				// there is no error and a URL was built.
				Response.Redirect(sURL);
			}
		}
		else
		{
			// JavaScriptStringEncode escapes the message so quotes or line breaks in it cannot
			// break the alert call.
			this.Page.ClientScript.RegisterStartupScript(this.GetType(), "ddd333", "alert('" + HttpUtility.JavaScriptStringEncode(sErrMsg) + "');", true);
		}
	}

	/// <summary>
	/// Same flow as lbtYes40_Click, but it uses the UpSellDoubleSPID sales process, records product
	/// 38, and redirects with msid=2. After the redirect step it also rebuilds the tracking pixel.
	/// </summary>
	protected void lbtYesSave_Click(object sender, EventArgs e)
	{
		String sURL = "";
		String sErrMsg = "";

		try
		{
			if (Convert.ToInt32(ViewState["iOrderID"]) > 0)
			{
				if (Session["GotDotexUpsale"] == null)
				{
					#region Get sales process ID
					if (!Functions.IsTestMode(Request))
					{
						string sSalesProcessID = Functions.GetAppSettingValue("UpSellDoubleSPID");
						Int32 iSalesProcessID = 0;

						if (!String.IsNullOrEmpty(sSalesProcessID))
						{
							Int32.TryParse(sSalesProcessID, out iSalesProcessID);
						}
						else
						{
							sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
							Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Wrong Sale Process ID from config file!");
						}

						if (sErrMsg.Length == 0)
						{
							if (iSalesProcessID != 0)
							{
								sErrMsg = UpdateCRM(iSalesProcessID);
							}
							else
							{
								sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
								Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Cannot parse Sale Process ID value");
							}
						}
					} 
					#endregion

					#region if there are no errors in sales process
					if (sErrMsg.Length == 0)
					{
						Int32 iOrderID = Convert.ToInt32(ViewState["iOrderID"]);
						Int32 iProductID = 38;
						String sProductName = "Detox Berries - 3 for 2";

                        // As in the first offer, this runs after UpdateCRM so that the external
                        // order ID it sets is recorded with the invoice line.
                        long iInvoiceDetailID = Functions.InsertNewInvoiceDetail(iOrderID, iProductID, sProductName, CRMExternalOrderID);

						if (iInvoiceDetailID <= 0)
						{
							sErrMsg = "An error occurred while trying to process your order. Please try again.";
							Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Insert invoice detail not success!");
						}
					} 
					#endregion
				}

				#region create url with all parameters
				sURL = "Thank.aspx?fpid=" + iPageID.ToString() +
					"&vid=" + HttpUtility.UrlEncode(Request.QueryString["vid"]) +
					"&oid=" + HttpUtility.UrlEncode(Request.QueryString["oid"]) +
					"&eoid=" + HttpUtility.UrlEncode(Request.QueryString["eoid"]) +
					"&msid=2";
				#endregion
			}
			else
			{
				#region viewstate('iorderid')=0
				sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
				Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, new Exception(), "Cannot find order ID - viewstate('iorderid')=0");
				#endregion
			}
		}
		catch (Exception ex)
		{
			sErrMsg = Functions.GetErrorMsg("ValidationGenaralError");
			Functions.SendException(System.IO.Path.GetFileName(HttpContext.Current.Request.Url.AbsolutePath), 0, ex, "");
		}

		#region add all non processed querystring keys
		Int32 i;
		for (i = 0; i <= Request.QueryString.Count - 1; i++)
		{
			if (Request.QueryString.GetKey(i) != "vid" && Request.QueryString.GetKey(i) != "fpid"
				&& Request.QueryString.GetKey(i) != "oid" && Request.QueryString.GetKey(i) != "eoid")
			{
				sURL += "&" + Request.QueryString.GetKey(i) + "=" + HttpUtility.UrlEncode(Request.QueryString.Get(i));
			}
		}
		#endregion

		if (sErrMsg.Length == 0)
		{
			if (sURL.Length > 0)
			{
				//setting session for back from Thank.aspx
				Session["RefPage"] = 1;
				Session["GotDotexUpsale"] = true;
				// Response.Redirect(string) ends the response, so the pixel block further down
				// runs only when an error alert was registered, or when no redirect URL was built.
				Response.Redirect(sURL);
			}
		}
		else
		{
			this.Page.ClientScript.RegisterStartupScript(this.GetType(), "ddd333", "alert('" + HttpUtility.JavaScriptStringEncode(sErrMsg) + "');", true);
		}

		DataTable dt = new DataTable();

		#region Pixel code

		// Rebuilds the pixel markup for the re-rendered page, using the same rules as in
		// Page_Load.
		if (ViewState["VisitID"].ToString() != "0")
		{
			dt = Functions.GetVisitInfo(Convert.ToInt32(ViewState["VisitID"]));

			if (dt.Rows.Count > 0)
			{
				if (!String.IsNullOrEmpty(dt.Rows[0]["PID"].ToString()))
				{
					if (Functions.IsTestMode(Request))
					{
						if (Request.QueryString["tm"].ToLower() == "pixel")
						{
							string sPixelValue = Functions.CallPixelWithOrderID(dt.Rows[0]["PID"].ToString(), "UpSale", dt.Rows[0]["VersionID"].ToString(), Convert.ToInt32(ViewState["VisitID"]), dt.Rows[0]["AffID"].ToString(), ViewState["iOrderID"].ToString());
							ltrPixel.Text = sPixelValue;
							return;
						}
					}
					else
					{
						string sPixelValue = Functions.CallPixelWithOrderID(dt.Rows[0]["PID"].ToString(), "UpSale", dt.Rows[0]["VersionID"].ToString(), Convert.ToInt32(ViewState["VisitID"]), dt.Rows[0]["AffID"].ToString(), ViewState["iOrderID"].ToString());
						ltrPixel.Text = sPixelValue;
					}
				}
			}
		}
		#endregion
	}


	/// <summary>
	/// Places the upsell order with the order service and returns an empty string on success; any
	/// other result is the message to show the visitor. It needs a non-empty external order ID and
	/// a non-zero visit ID. The retry state it keeps in ViewState lives across postbacks of this
	/// page.
	/// </summary>
	private string UpdateCRM(int saleProcessId)
    {
        string strResult = ""; 
		
		if(ViewState["extOrderID"].ToString().Length > 0 && Convert.ToInt32(ViewState["VisitID"]) !=0)
        {
			// Once the service has reported that no tries are left, that message is kept in
			// ViewState and returned on every later call without contacting the service again.
			if(strResult.Length == 0 && ViewState["TriesOverLimit"]!=null)
			{
				strResult = ViewState["TriesOverLimit"].ToString();
			}

            DataTable visitDt = Functions.GetVisitInfo(Convert.ToInt32(ViewState["VisitID"]));
            
			if (strResult.Length == 0)
			{
					// Sends the visit ID, the decrypted external order ID, the sales process ID,
					// the client's REMOTE_HOST and the PID from the visit record's first row.
					OrderResponse objResponse = OMS.WCFExtensions.CreateUpSellOrder(Convert.ToInt32(ViewState["VisitID"]),ViewState["extOrderID"].ToString(),saleProcessId,Request.ServerVariables["REMOTE_HOST"],visitDt.Rows[0]["PID"].ToString());
					if (objResponse.Status != OrderRequestStatusEnum.Success)
					{
						if (objResponse.ErrorMessage == Functions.GetErrorMsg("ValidationNoTries"))
						{
							ViewState["TriesOverLimit"] = objResponse.ErrorMessage;
						}
						else if (objResponse.ErrorMessage == Functions.GetErrorMsg("ValidationTryAgain"))
						{
							// Counts "try again" replies across postbacks. For example, the first
							// and second replies store 1 and 2 and pass the message through; the
							// third stores 3 and swaps in the no-tries message, which then blocks
							// further calls.
							byte iTries = 0;
							if(ViewState["NumOfTries"]!=null)
							{
								iTries = Convert.ToByte(ViewState["NumOfTries"]);
							}
							iTries++;
							ViewState["NumOfTries"] = iTries;

							if (iTries >= 3)
							{
								objResponse.ErrorMessage = Functions.GetErrorMsg("ValidationNoTries");
								ViewState["TriesOverLimit"] = objResponse.ErrorMessage;
							}
						}

						strResult = objResponse.ErrorMessage;

						// A failure that comes with no message still gives a non-empty result, so
						// callers never mistake it for success.
						if (String.IsNullOrEmpty(strResult))
						{
							strResult = Functions.GetErrorMsg("ValidationGenaralError");
						}
					}
					else // order pro was updated successfully
					{
						// Saved here for the InsertNewInvoiceDetail call that the click handler
						// makes next.
						CRMExternalOrderID = objResponse.OrderId;
					}
				
			}
        }
		else
		{
			// Reached when the external order ID is empty or the visit ID is 0.
			strResult = Functions.GetErrorMsg("ValidationUpsaleRespi");
		}

        return strResult;
    }

    /// <summary>
    /// Handles declining the offer: no order or invoice work is done, no msid is added, and the
    /// visitor is redirected to the thank-you page with the same query forwarding as the accept
    /// buttons.
    /// </summary>
    protected void btnNo_Click(object sender, EventArgs e)
    {
        String sURL = "";

            #region create url with all parameters
            sURL = "thank.aspx?fpid=" + iPageID.ToString() +
                "&vid=" + HttpUtility.UrlEncode(Request.QueryString["vid"]) +
                "&oid=" + HttpUtility.UrlEncode(Request.QueryString["oid"]) +
                "&eoid=" + HttpUtility.UrlEncode(Request.QueryString["eoid"]);
            #endregion

            #region add all non processed querystring keys
            Int32 i;
            for (i = 0; i <= Request.QueryString.Count - 1; i++)
            {
                if (Request.QueryString.GetKey(i) != "vid" && Request.QueryString.GetKey(i) != "fpid"
                    && Request.QueryString.GetKey(i) != "oid" && Request.QueryString.GetKey(i) != "eoid")
                {
                    sURL += "&" + Request.QueryString.GetKey(i) + "=" + HttpUtility.UrlEncode(Request.QueryString.Get(i));
                }
            }
            #endregion

            
            //setting session for back from Thank.aspx
            Session["RefPage"] = 1;
            // Session["GotDotexUpsale"] is not set here, so declining leaves the upsell open if
            // the visitor returns to this page.
            Response.Redirect(sURL);
    }
}
