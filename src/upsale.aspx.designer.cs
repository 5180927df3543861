public partial class UpSale
{
	protected global::System.Web.UI.WebControls.HiddenField hSessionID;
	protected global::System.Web.UI.WebControls.HiddenField hVisitID;
	protected global::System.Web.UI.WebControls.HiddenField hPageID;
	protected global::System.Web.UI.WebControls.Literal ltrPixel;
}
