/*
 * Collects a job title, optional company, a job description and optional conditions, sends them to
 * the "v1/jobs/custom-resume" endpoint, and shows the returned résumé in an embedded WebView2.
 * GenerateAsync checks the input, keeps one request id while the input stays the same, and locks
 * the form during the call. It then hands the response to the injected install callback, whose
 * returned file path is what the preview shows. On success the action row is rebuilt with buttons
 * to start over, download, resize and edit. The resize and edit windows reinstall through the same
 * callback and refresh the preview.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brushes = System.Windows.Media.Brushes;

namespace Evrovia.Windows;

internal sealed class CustomResumeWindow : Window
{
    private readonly CloudClient cloud;
    /// <summary>
    /// Takes the job and a JSON node (the first response, or updated data from the size or editor
    /// windows) and returns the path of the installed file, which the preview then loads.
    /// </summary>
    private readonly Func<JobRow, JsonNode, Task<string>> install;
    private readonly TextBox title=new(){MaxLength=160}, company=new(){MaxLength=160},
        description=new(){AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, Height=210, MaxLength=20000, VerticalScrollBarVisibility=ScrollBarVisibility.Auto},
        conditions=new(){AcceptsReturn=true, TextWrapping=TextWrapping.Wrap, Height=64, MaxLength=2000};
    private readonly TextBlock feedback=new(){TextWrapping=TextWrapping.Wrap, Margin=new(0,10,0,10)};
    private readonly StackPanel form=new(), actions=new(){Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right};
    private readonly Button generate=new(){Content="Generate tailored résumé"}, close=new(){Content="Close"};
    private readonly WebView2 preview=new(){Visibility=Visibility.Collapsed, Height=420};
    /// <summary>
    /// requestId is only replaced when the joined input differs from previousInput, so retrying
    /// identical text after a failure sends the same id again.
    /// </summary>
    private string requestId=Guid.NewGuid().ToString(), previousInput="", path="";
    private JobRow job=null!;
    private bool working;
    internal CustomResumeWindow(CloudClient cloud,Func<JobRow,JsonNode,Task<string>> install)
    {
        this.cloud=cloud; this.install=install;
        Title="Tailor from job description"; Width=800; Height=780; MinWidth=680; MinHeight=700;
        // Clamps both the minimum and the starting size to the work area; with a 728-pixel-high
        // work area, Height becomes 728 while MinHeight stays 700.
        var area=SystemParameters.WorkArea; MinWidth=Math.Min(MinWidth,area.Width); MinHeight=Math.Min(MinHeight,area.Height); Width=Math.Min(Width,area.Width); Height=Math.Min(Height,area.Height);
        WindowStartupLocation=WindowStartupLocation.CenterOwner; Background=Brushes.White;
        var root=new DockPanel{Margin=new(26)};
        form.Children.Add(new TextBlock{Text="Paste a custom job description. Your master résumé stays unchanged.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new(0,0,0,14)});
        Field("Job title",title,"title"); Field("Company · optional",company,"company"); Field("Job description",description,"description"); Field("Tailoring conditions · optional",conditions,"conditions");
        form.Children.Add(new TextBlock{Text="One page by default. Ask for more pages in your conditions. Review and edit the result before using it.",TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray,Margin=new(0,12,0,0)});
        var header=new DockPanel();DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);header.Children.Add(new TextBlock{Text=Title,FontSize=26,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,12)});DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var footer=new StackPanel();footer.Children.Add(feedback);footer.Children.Add(actions);actions.Children.Add(generate);DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
        var main=new StackPanel();main.Children.Add(form);main.Children.Add(preview);root.Children.Add(new ScrollViewer{Content=main,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Content=root;
        AutomationProperties.SetAutomationId(generate,"customResume.generate");AutomationProperties.SetAutomationId(feedback,"customResume.feedback");AutomationProperties.SetLiveSetting(feedback,AutomationLiveSetting.Polite);
        generate.Style=(System.Windows.Style)Application.Current.FindResource("PrimaryButton");generate.Click+=async(_,_)=>await GenerateAsync();close.Click+=(_,_)=>Close();
        // Cancelling Closing while working keeps the window open until the request finishes, so
        // the preview is not disposed while the code after the await still uses it.
        Closing+=(_,e)=>e.Cancel=working;Closed+=(_,_)=>preview.Dispose();
    }
    private async Task GenerateAsync()
    {
        // Prevents a second overlapping request even if a click arrives before the controls are
        // disabled.
        if(working)return;
        // Only minimum lengths of the trimmed text are checked here; the upper limits in the
        // messages come from each TextBox's MaxLength.
        if(title.Text.Trim().Length<2)Error("Enter a job title (2–160 characters).");
        else if(description.Text.Trim().Length<100)Error("Paste a job description (100–20,000 characters).");
        else
        {
            // The NUL separator keeps different field splits distinct: title "ab" with company "c"
            // does not match title "a" with company "bc".
            var input=string.Join('\0',title.Text,company.Text,description.Text,conditions.Text);
            if(input!=previousInput){requestId=Guid.NewGuid().ToString();previousInput=input;}
            working=true;form.IsEnabled=generate.IsEnabled=close.IsEnabled=false;feedback.Foreground=Brushes.DimGray;feedback.Text="Tailoring and rendering your résumé…";
            // The user id is captured before the await. If another user signs in or the session
            // ends meanwhile, the result is dropped through OperationCanceledException, and its
            // message is shown by the catch below.
            var owner=cloud.UserId;
            // DeepClone gives the job its own copy of the "job" node, separate from the response
            // tree that is passed to install.
            try{var response=await cloud.CallAsync("v1/jobs/custom-resume",new{title=title.Text,company=company.Text,description=description.Text,conditions=conditions.Text,requestId});if(owner!=cloud.UserId||!cloud.SignedIn)throw new OperationCanceledException();job=new JobRow{Data=response["job"]!.DeepClone()};path=await install(job,response);form.Visibility=Visibility.Collapsed;preview.Visibility=Visibility.Visible;preview.Source=new(path);feedback.Text=Path.GetFileName(path)+" · saved separately from your application queue.";
                // Starting over keeps the typed text but issues a fresh requestId, so generating
                // again from the same text counts as a new request.
                actions.Children.Clear();var another=new Button{Content="New custom résumé",Margin=new(0,0,8,0)};another.Click+=(_,_)=>{preview.Visibility=Visibility.Collapsed;form.Visibility=Visibility.Visible;actions.Children.Clear();actions.Children.Add(generate);requestId=Guid.NewGuid().ToString();feedback.Text="";};actions.Children.Add(another);
                // Copies whichever file path is current, overwriting any file at the chosen
                // destination; copy failures are shown as feedback rather than thrown.
                var download=new Button{Content="Download",Margin=new(0,0,8,0)};download.Click+=(_,_)=>{var dialog=new Microsoft.Win32.SaveFileDialog{Filter="PDF résumé|*.pdf",FileName=Path.GetFileName(path)};if(dialog.ShowDialog(this)==true)try{File.Copy(path,dialog.FileName,true);}catch(Exception error){Error(error.Message);}};actions.Children.Add(download);
                // The callback checks the owner captured at generation time, then updates path so
                // that a later Download or edit uses the resized file.
                var size=new Button{Content="Résumé size",Margin=new(0,0,8,0)};size.Click+=(_,_)=>new ResumeSizeWindow(cloud,job,async updated=>{if(owner!=cloud.UserId)throw new OperationCanceledException();path=await install(job,updated);preview.Source=new(path);}){Owner=this}.ShowDialog();actions.Children.Add(size);
                // The editor runs as a modal dialog; its callback reinstalls, refreshes the
                // preview and returns the new path to the editor.
                var edit=new Button{Content="Edit résumé"};edit.Click+=async(_,_)=>{try{new ResumeEditorWindow(cloud,job,path,async updated=>{if(owner!=cloud.UserId)throw new OperationCanceledException();path=await install(job,updated);preview.Source=new(path);return path;}){Owner=this}.ShowDialog();await Task.CompletedTask;}catch(Exception error){Error(error.Message);}};actions.Children.Add(edit);}
            catch(Exception error){Error(error.Message);}finally{working=false;form.IsEnabled=generate.IsEnabled=close.IsEnabled=true;}
        }
    }
    /// <summary>
    /// Errors reuse the live feedback text but switch it to red; the next generation attempt resets
    /// the colour to grey.
    /// </summary>
    private void Error(string message){feedback.Text=message;feedback.Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184,26,36));}
    /// <summary>
    /// Adds the bold label above the box, and gives the box the automation id "customResume." plus
    /// id, with the label as its accessible name.
    /// </summary>
    private void Field(string label,TextBox input,string id){form.Children.Add(new TextBlock{Text=label,FontWeight=FontWeights.SemiBold,Margin=new(0,10,0,6)});form.Children.Add(input);AutomationProperties.SetAutomationId(input,"customResume."+id);AutomationProperties.SetName(input,label);}
}
