/*
 * Backs an uninstall feedback form. It offers a fixed set of localized reasons and, on continue,
 * stores the chosen reason and description for each app being uninstalled in a cache keyed by
 * lowercased internal name. ClearData resets the answers between uses. Continuing with no reason
 * selected stores nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixtelin.Installer.Core.Bigdata;
using Ixtelin.Installer.Hub;
using Ixtelin.Installer.UI.Language;
using Ixtelin.Installer.UI.Language.Service;

namespace Ixtelin.Installer.UI.ViewModel;

public class UninstallFeedbackViewModel:ObservableValidator
{
    private readonly ILogger log;
    private readonly KinesisBigDataClient kinesisBigDataClient;
    private readonly StartupOption startupOptions;

    /// <summary>
    /// Maps each reason to its label. Labels are looked up once in the constructor, so they keep
    /// the text in force at that time.
    /// </summary>
    public Dictionary<UninstallReason, string> UninstallReasonList { get; set; }

    /// <summary>
    /// UninstallReason.None stands for no choice. It is not offered in UninstallReasonList.
    /// </summary>
    public UninstallReason SelectedReason { get; set; }

    [MaxLength(10000)]
    public string Description { get; set; }
    
    public string AppInternalName { get; set; }

    public RelayCommand<List<string>> ContinueCommand { get; }
    public UninstallFeedbackViewModel(ILogger log, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions)
    {
        this.log = log;
        this.kinesisBigDataClient = kinesisBigDataClient;
        this.startupOptions = startupOptions;
        ContinueCommand = new RelayCommand<List<string>>(ContinueUninstall);
        
        UninstallReasonList = new Dictionary<UninstallReason, string>
        {
            { UninstallReason.NoLongerNeed, LanguageService.GetText("Uninstall_Feedback_Reason_Option_NoLongerNeed")},
            { UninstallReason.DidntKnowHowToUse, LanguageService.GetText("Uninstall_Feedback_Reason_Option_DidntKnowHowToUse")},
            { UninstallReason.WerentUsingEnough, LanguageService.GetText("Uninstall_Feedback_Reason_Option_WerentUsingEnough")},
            { UninstallReason.CrashOften, LanguageService.GetText("Uninstall_Feedback_Reason_Option_CrashOften")},
            { UninstallReason.OtherReason, LanguageService.GetText("Uninstall_Feedback_Reason_Option_OtherReason")},
        };
    }

    /// <summary>
    /// Meant to be called before the form is reused, so earlier answers do not carry over to the
    /// next uninstall.
    /// </summary>
    public void ClearData()
    {
        this.SelectedReason = UninstallReason.None;
        this.Description = string.Empty;
    }

    private void ContinueUninstall(List<string> appInternalNames)
    {
        if (SelectedReason == UninstallReason.None)
        {
            return;
        }

        // The same reason and description are stored for every app in the list. Names are
        // lowercased, so "Foo" and "foo" share one cache entry.
        foreach (var appInternalName in appInternalNames)
        {
            BigDataHelper.SetUninstallReasonCache(appInternalName.ToLower(), SelectedReason.ToString(), Description);
        }

    }
}
