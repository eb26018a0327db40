/*
 * Builds the contact page entirely in code: a title, an error banner and three label–value fields
 * replace the XAML content.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class ContactPage : Page
{
    public ContactPage()
    {
        InitializeComponent();
        // The banner is created empty and closable; nothing here sets its message or opens it.
        var banner=new InfoBar{Severity=InfoBarSeverity.Error,IsClosable=true};
        Content=ServicesLayout.Wrap("Contact Information", banner,ServicesLayout.Fields(new[] {
            new KeyValuePair<string,string>("Email","support@provider.example"),
            new KeyValuePair<string,string>("Phone","+256 700000000"),
            new KeyValuePair<string,string>("Hours","Mon - Fri 8:30 AM - 5:30 PM, Sat 9:00 AM - 1:00 PM")
        },"ContactFields"));
    }
}
