/*
 * Builds a centred column with the title, a hint, a sign-in button, a hidden error caption under
 * it and a "later" text button. Pressing sign-in disables the button, sets the model's SigningIn
 * flag and awaits the auth gateway's sign-in, then reports completion to the model. If an IO or
 * access error occurs, it clears the flag, shows the error message and enables the button again.
 */
using RenneLix.Strings;
using Garvora.UI.Controls;

namespace RenneLix.Ui;

/// <summary>The optional account sign-in: sign in now, or later.</summary>
public sealed class CameraSignInView : UserControl
{
    public CameraSignInView(CameraHost host)
    {
        CameraAppModel m = host.Model;
        var column = new StackPanel();
        column.Children.Add(Kit.Text(CameraStrings.AppTitle, "Garvora.Text.Headline", 0));
        column.Children.Add(Kit.Text(CameraStrings.SignInOptionalHint, "Garvora.Text.Body", 8));
        var error = Kit.Colored(Kit.Caption("", 8), "Garvora.Brand.Danger.Brush");
        error.Visibility = Visibility.Collapsed;
        // Declared before it is assigned so that the click handler can refer to the button that
        // Kit.Button returns.
        Button? signIn = null;
        signIn = Kit.Button(CameraStrings.AccountSignIn, true, "cam-signin-action", async () =>
        {
            signIn!.IsEnabled = false;
            error.Visibility = Visibility.Collapsed;
            m.SigningIn.Value = true;
            try
            {
                await host.Auth.Gateway.SignInAsync();
                // After a successful sign-in the button stays disabled, and SigningIn is left for
                // the model to handle.
                m.SignInCompleted();
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are caught here; any other
                // exception type passes through this handler untouched.
                m.SigningIn.Value = false;
                error.Text = e.Message;
                error.Visibility = Visibility.Visible;
                signIn.IsEnabled = true;
            }
        });
        signIn.HorizontalAlignment = HorizontalAlignment.Stretch;
        signIn.MinHeight = 44;
        signIn.Margin = new Thickness(0, 20, 0, 0);
        column.Children.Add(signIn);
        column.Children.Add(error);
        var later = Kit.TextButton(CameraStrings.SignInLater, "cam-signin-later", m.SkipSignIn);
        later.HorizontalAlignment = HorizontalAlignment.Stretch;
        later.Margin = new Thickness(0, 8, 0, 0);
        column.Children.Add(later);
        Content = Kit.Centered(column, 420);
        this.TestId("cam-signin-screen");
    }
}
