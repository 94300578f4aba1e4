namespace TwoFactorDll
{

    public partial class SetupTwoFactorAuthForm
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Literal LiteralOptions;

        protected global::System.Web.UI.WebControls.HiddenField hfSelectedOption;

        protected global::System.Web.UI.WebControls.Button btnSubmit;
    }
}
