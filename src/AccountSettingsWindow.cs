/*
 * Builds an account window entirely in code. It shows the signed-in email, opens billing as a
 * modal dialog, and tells its opener through two flags whether the person signed out or deleted
 * the account. Account deletion stays hidden until revealed and needs the password. It then sends
 * one DELETE request to the cloud service. A shared working flag blocks repeat clicks and closing
 * the window while that request runs.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Evrovia.Windows;

internal sealed class AccountSettingsWindow : Window
{
    internal bool LogoutRequested{get;private set;}
    internal bool AccountDeleted{get;private set;}

    internal AccountSettingsWindow(CloudClient cloud)
    {
        // The account at opening is kept, so deletion is refused if the client has since signed
        // out or switched to another user.
        string owner=cloud.UserId;
        Title="Evrovia account";
        Width=520;
        Height=480;
        MinWidth=440;
        MinHeight=380;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;

        StackPanel body=new()
        {
            Margin=new Thickness(28)
        };
        Content=new ScrollViewer
        {
            Content=body,
            VerticalScrollBarVisibility=ScrollBarVisibility.Auto
        };

        body.Children.Add(new TextBlock
        {
            Text="Evrovia account",
            FontSize=25,
            FontWeight=FontWeights.SemiBold
        });
        body.Children.Add(new TextBlock
        {
            Text=cloud.Email,
            Margin=new Thickness(0,12,0,18)
        });

        Button billing=new()
        {
            Content="Subscription, payment methods & invoices",
            Margin=new Thickness(0,0,0,10)
        };
        billing.Click+=(_,_)=>
        {
            new BillingWindow(cloud)
            {
                // Owner keeps the billing dialog above this window; ShowDialog returns only after
                // the dialog closes.
                Owner=this
            }.ShowDialog();
        };
        body.Children.Add(billing);

        Button logout=new()
        {
            Content="Sign out on this PC",
            Margin=new Thickness(0,0,0,18)
        };
        body.Children.Add(logout);
        logout.Click+=(_,_)=>
        {
            // Signing out is not done here; the flag is exposed for reading after the window
            // closes.
            LogoutRequested=true;
            Close();
        };

        // Permanent account deletion is hidden behind an explicit extra step.
        Button revealDelete=new()
        {
            Content="Delete account permanently",
            HorizontalAlignment=HorizontalAlignment.Left
        };
        body.Children.Add(revealDelete);

        StackPanel confirmation=new()
        {
            Visibility=Visibility.Collapsed,
            Margin=new Thickness(0,16,0,0)
        };
        body.Children.Add(confirmation);
        confirmation.Children.Add(new TextBlock
        {
            Text="This permanently removes your account, saved cloud Context, uploaded documents, and active sessions. Enter your Evrovia password to confirm."
        });
        PasswordBox password=new()
        {
            MaxLength=2048,
            Margin=new Thickness(0,12,0,12)
        };
        confirmation.Children.Add(password);
        TextBlock status=new()
        {
            Margin=new Thickness(0,8,0,8)
        };
        confirmation.Children.Add(status);
        WrapPanel buttons=new();
        confirmation.Children.Add(buttons);
        Button cancel=new()
        {
            Content="Cancel"
        };
        Button deleteAccount=new()
        {
            Content="Delete account"
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(deleteAccount);

        revealDelete.Click+=(_,_)=>
        {
            confirmation.Visibility=Visibility.Visible;
            password.Focus();
        };
        cancel.Click+=(_,_)=>
        {
            password.Clear();
            confirmation.Visibility=Visibility.Collapsed;
        };

        bool working=false;
        deleteAccount.Click+=async(_,_)=>
        {
            // A second click during a request, an empty password, or a changed or signed-out
            // account makes the click do nothing.
            if(working||password.Password.Length==0||!cloud.SignedIn||cloud.UserId!=owner)return;
            working=true;
            // Disabling the whole panel blocks every other button during the request; the finally
            // block re-enables it.
            body.IsEnabled=false;
            string entered=password.Password;
            // The box is cleared before the await, so the password stays only in this local.
            password.Clear();
            try
            {
                JsonNode result=await cloud.CallAsync("v1/auth/account",new{password=entered},HttpMethod.Delete);
                // A missing, null or false deleted field counts as failure, and the exception's
                // message is shown in status.
                if(result["deleted"]?.GetValue<bool>()!=true)throw new InvalidOperationException("The account could not be deleted.");
                // Deletion also implies sign-out, so both flags are set.
                AccountDeleted=LogoutRequested=true;
                // This is reset before Close, otherwise the Closing handler would cancel the
                // close.
                working=false;
                Close();
            }
            catch(Exception error)
            {
                status.Text=error.Message;
            }
            finally
            {
                // Make the intended clearing of this sensitive local value explicit.
                entered="";
                working=false;
                body.IsEnabled=true;
            }
        };

        // The window cannot be closed while a deletion request is in flight.
        Closing+=(_,e)=>{if(working)e.Cancel=true;};
        // The password box is emptied whenever the window closes.
        Closed+=(_,_)=>password.Clear();
    }
}
