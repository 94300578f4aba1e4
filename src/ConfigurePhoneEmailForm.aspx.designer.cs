namespace TwoFactorDll
{
    public partial class ConfigurePhoneEmailForm
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm FrmLogin;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl phoneEmailErrorMessage;
        protected global::System.Web.UI.WebControls.Label lblTokenTitle;
        protected global::System.Web.UI.WebControls.Label lblSmsToken;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl emailInputDiv;
        protected global::System.Web.UI.WebControls.TextBox txtEmail;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl phoneInputDiv;
        protected global::System.Web.UI.WebControls.TextBox txtPhoneNumber;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl otpDiv;
        protected global::System.Web.UI.WebControls.TextBox otpDigit1;
        protected global::System.Web.UI.WebControls.TextBox otpDigit2;
        protected global::System.Web.UI.WebControls.TextBox otpDigit3;
        protected global::System.Web.UI.WebControls.TextBox otpDigit4;
        protected global::System.Web.UI.WebControls.TextBox otpDigit5;
        protected global::System.Web.UI.WebControls.TextBox otpDigit6;
        protected global::System.Web.UI.WebControls.Button btnBack;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.Button btnSendOtp;
        protected global::System.Web.UI.WebControls.Button btnValidateOtp;
    }
}
