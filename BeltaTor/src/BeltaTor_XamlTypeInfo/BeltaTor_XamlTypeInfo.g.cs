#nullable enable
#pragma warning disable 169
#pragma warning disable 219
#pragma warning disable 8019
#pragma warning disable 0105

namespace BeltaTor.BeltaTor_XamlTypeInfo
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2506")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    internal partial class XamlTypeInfoProvider
    {
        void StaticInitializer_106_RecordPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.RecordPage).TypeHandle);
        }
        void StaticInitializer_107_ReportsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.ReportsPage).TypeHandle);
        }
        void StaticInitializer_108_RuleFormPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.RuleFormPage).TypeHandle);
        }
        void StaticInitializer_109_SaccoRulesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SaccoRulesPage).TypeHandle);
        }
        void StaticInitializer_110_SavingsAccountPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SavingsAccountPage).TypeHandle);
        }
        void StaticInitializer_111_SavingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SavingsPage).TypeHandle);
        }
        void StaticInitializer_112_SearchPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SearchPage).TypeHandle);
        }
        void StaticInitializer_113_SettingsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SettingsPage).TypeHandle);
        }
        void StaticInitializer_114_ShareApplicationPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.ShareApplicationPage).TypeHandle);
        }
        void StaticInitializer_115_NavigationView()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationView).TypeHandle);
        }
        void StaticInitializer_117_NavigationViewBackButtonVisible()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible).TypeHandle);
        }
        void StaticInitializer_118_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<object>).TypeHandle);
        }
        void StaticInitializer_121_NavigationViewDisplayMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode).TypeHandle);
        }
        void StaticInitializer_124_NavigationViewOverflowLabelMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode).TypeHandle);
        }
        void StaticInitializer_125_NavigationViewPaneDisplayMode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode).TypeHandle);
        }
        void StaticInitializer_126_NavigationViewSelectionFollowsFocus()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus).TypeHandle);
        }
        void StaticInitializer_127_NavigationViewShoulderNavigationEnabled()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled).TypeHandle);
        }
        void StaticInitializer_128_NavigationViewTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings).TypeHandle);
        }
        void StaticInitializer_129_NavigationViewItem()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem).TypeHandle);
        }
        void StaticInitializer_130_NavigationViewItemBase()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase).TypeHandle);
        }
        void StaticInitializer_132_InfoBadge()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge).TypeHandle);
        }
        void StaticInitializer_133_ShellPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.ShellPage).TypeHandle);
        }
        void StaticInitializer_134_ProgressRing()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        void StaticInitializer_135_ProgressRingTemplateSettings()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        void StaticInitializer_136_SignInPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SignInPage).TypeHandle);
        }
        void StaticInitializer_137_StandingInstructionPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.StandingInstructionPage).TypeHandle);
        }
        void StaticInitializer_138_StandingInstructionsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.StandingInstructionsPage).TypeHandle);
        }
        void StaticInitializer_139_StatementDispatchesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.StatementDispatchesPage).TypeHandle);
        }
        void StaticInitializer_140_SubscriptionAccountPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SubscriptionAccountPage).TypeHandle);
        }
        void StaticInitializer_141_SubscriptionDocumentsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SubscriptionDocumentsPage).TypeHandle);
        }
        void StaticInitializer_142_SupportPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SupportPage).TypeHandle);
        }
        void StaticInitializer_143_SupportTicketPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SupportTicketPage).TypeHandle);
        }
        void StaticInitializer_144_SurveyPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.SurveyPage).TypeHandle);
        }
        void StaticInitializer_145_TabsPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TabsPage).TypeHandle);
        }
        void StaticInitializer_146_TaskListPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TaskListPage).TypeHandle);
        }
        void StaticInitializer_147_TaxComponentFormPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TaxComponentFormPage).TypeHandle);
        }
        void StaticInitializer_148_TaxGroupFormPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TaxGroupFormPage).TypeHandle);
        }
        void StaticInitializer_149_TemplatesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TemplatesPage).TypeHandle);
        }
        void StaticInitializer_150_TogglesPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TogglesPage).TypeHandle);
        }
        void StaticInitializer_151_TransferPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.TransferPage).TypeHandle);
        }
        void StaticInitializer_152_WalletPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.WalletPage).TypeHandle);
        }
        void StaticInitializer_153_YearEndPage()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::BeltaTor.Views.YearEndPage).TypeHandle);
        }
        void StaticInitializer_154_TreeViewNode()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle);
        }
        void StaticInitializer_155_IList()
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle);
        }
        void MapAdd_0_XamlControlsResources(global::System.Object instance, global::System.Object key, global::System.Object item)
        {
            ((global::System.Collections.Generic.IDictionary<global::System.Object, global::System.Object>)instance).Add((global::System.Object)key,(global::System.Object)item);
        }
        void VectorAdd_118_IList(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::System.Object>)instance).Add((global::System.Object)item);
        }
        void VectorAdd_155_IList(global::System.Object instance, global::System.Object item)
        {
            ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance).Add((global::Microsoft.UI.Xaml.Controls.TreeViewNode)item);
        }
    }
}
