using AppKit;
using Foundation;
using System.CodeDom.Compiler;

namespace FennoNo.SmartJobManager.Mac
{
    [Register("LoginView")]
    partial class LoginView
    {
        void ReleaseDesignerOutlets()
        {
        }
    }
}
