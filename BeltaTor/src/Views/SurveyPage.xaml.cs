/*
 * A page for viewing, creating or editing one survey, along with its questions and their scored
 * answers. OnNavigatedTo reads a SurveyRef, loads the survey when the ref carries an Id, and calls
 * Build. Build creates the whole layout in code, and Viewing decides between a read-only page with
 * action buttons and an editable form. The page-level field boxes, the error bar and the question
 * panel are created once and reattached on every rebuild. Save collects each QuestionEditor's
 * Value, validates it, asks for confirmation, sends it and navigates away. The nested
 * QuestionEditor owns one question's card and its list of answer rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class SurveyPage : Page
{
    /// <summary>
    /// Comes from the navigation parameter. A null Id means create mode, and an Id together with
    /// Edit means edit mode.
    /// </summary>
    SurveyRef target;
    /// <summary>
    /// Stays null in create mode, or when loading failed. Build, ViewActions and Save all branch on
    /// whether it is null.
    /// </summary>
    Survey? survey;
    readonly StackPanel body = new()
    {
        Spacing = 14, Padding = new(24), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left
    };
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly TextBox key = new() { Header = "Key" };
    readonly TextBox name = new() { Header = "Name", MaxLength = 255 };
    /// <summary>
    /// The "UG" default only shows when creating, because Build overwrites the text whenever a
    /// survey is loaded.
    /// </summary>
    readonly TextBox country = new() { Header = "Country Code", MaxLength = 2, Text = "UG" };
    readonly TextBox description = new() { Header = "Description", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    readonly StackPanel questionsPanel = new() { Spacing = 12 };
    /// <summary>
    /// Kept in step with questionsPanel.Children, and its order gives both the visible numbering
    /// and the order questions are saved in.
    /// </summary>
    readonly List<QuestionEditor> questions = new();

    /// <summary>
    /// Returns false when there is no session, because a null result does not equal true.
    /// </summary>
    static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    /// <summary>
    /// True only for an existing survey that was not opened for editing, so create and edit modes
    /// both count as not viewing.
    /// </summary>
    bool Viewing => target.Id != null && !target.Edit;

    public SurveyPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If loading fails with one of the three filtered exception kinds, only the error bar is shown
    /// and Build never runs. Other exception types are not caught here.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        target = (SurveyRef)e.Parameter;
        AutomationProperties.SetAutomationId(key, "SurveyKey");
        AutomationProperties.SetAutomationId(name, "SurveyName");
        // Replaces whatever content the page had with a ScrollViewer built in code, wrapped around
        // the reused body panel.
        Content = new ScrollViewer { Content = body };
        try
        {
            if (target.Id is { } id) survey = await SurveysApi.SurveyAsync(App.Api, id);
            Build();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            body.Children.Add(problem);
            FormLayout.Show(problem, ex);
        }
    }

    void Build()
    {
        // Build can run more than once, for example after activate or deactivate, so it rebuilds
        // the whole page. That is why the error bar is re-added below and the editor lists are
        // cleared. An element has one parent only, so the previous grid lets the reused boxes go.
        foreach (var grid in body.Children.OfType<Grid>()) grid.Children.Clear();
        body.Children.Clear();
        Grid top = new();
        Button back = new() { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        top.Children.Add(back);
        // The action bar only appears in view mode, where Viewing implies an Id, and Build only
        // runs after SurveyAsync returned. That is what ViewActions relies on when it dereferences
        // survey with the null-forgiving operator.
        if (Viewing) top.Children.Add(ViewActions());
        body.Children.Add(top);
        // For example, no survey gives "Create Survey", viewing a survey named Water gives
        // "Water", and editing it gives "Edit Survey: Water".
        TextBlock title = new()
        {
            Text = survey == null ? "Create Survey" : Viewing ? survey.Name : "Edit Survey: " + survey.Name,
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"]
        };
        AutomationProperties.SetAutomationId(title, "SurveyTitle");
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 12, Children = { title } };
        // The Active or Inactive label is computed against today's date each time Build runs, so
        // it only changes after a rebuild.
        if (survey != null) head.Children.Add(new TextBlock
        {
            Text = survey.ActiveOn(DateTime.Today) ? "Active" : "Inactive",
            VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85
        });
        body.Children.Add(head);
        body.Children.Add(problem);
        // With no survey, the boxes keep their current text, which on the first build is just the
        // initializer values.
        if (survey != null)
        {
            key.Text = survey.Key;
            name.Text = survey.Name;
            country.Text = survey.CountryCode;
            description.Text = survey.Description;
        }
        key.IsReadOnly = name.IsReadOnly = country.IsReadOnly = description.IsReadOnly = Viewing;
        Grid fields = new() { ColumnSpacing = 16 };
        fields.ColumnDefinitions.Add(new());
        fields.ColumnDefinitions.Add(new());
        // The first two columns share the remaining width equally, while the country column is
        // fixed at 140.
        fields.ColumnDefinitions.Add(new() { Width = new(140) });
        foreach ((TextBox box, int column) in new[] { (key, 0), (name, 1), (country, 2) })
        {
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(box, column);
            fields.Children.Add(box);
        }
        body.Children.Add(fields);
        body.Children.Add(description);
        body.Children.Add(new TextBlock { Text = "Questions", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        // Both lists are cleared before editors are re-added, so a rebuild does not duplicate
        // cards and numbering restarts at 1.
        questions.Clear();
        questionsPanel.Children.Clear();
        // A missing survey or a null Questions collection falls back to an empty array, so create
        // mode starts with no cards.
        foreach (SurveyQuestion q in survey?.Questions ?? Array.Empty<SurveyQuestion>()) AddQuestion(q);
        body.Children.Add(questionsPanel);
        if (Viewing)
        {
            // View mode stops here, which means no add, cancel or save controls are created.
            if (questions.Count == 0) body.Children.Add(new TextBlock { Text = "No questions yet.", Opacity = 0.7 });
            return;
        }
        Button add = new() { Content = "Add Question" };
        AutomationProperties.SetAutomationId(add, "SurveyAddQuestion");
        // A new question starts with a single blank answer row.
        add.Click += (_, _) => AddQuestion(new SurveyQuestion("", "", "",
            new[] { new SurveyResponse("", "") }));
        body.Children.Add(add);
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        Button save = FormLayout.Submit();
        save.Click += async (_, _) => await Save();
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, save }
        });
    }

    StackPanel ViewActions()
    {
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (Can("UPDATE_SURVEY"))
        {
            Button edit = new() { Content = "Edit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            AutomationProperties.SetAutomationId(edit, "SurveyEdit");
            // Opens a new SurveyPage with a copy of the ref that has Edit set, so the same Id
            // reopens in edit mode.
            edit.Click += (_, _) => Frame.Navigate(typeof(SurveyPage), target with { Edit = true });
            actions.Children.Add(edit);
        }
        // Captured once when the bar is built. After a successful toggle, Build recreates the bar
        // with the fresh state.
        bool activeNow = survey!.ActiveOn(DateTime.Today);
        // The permission that is checked depends on the current state: an active survey needs
        // DEACTIVATE_SURVEY and an inactive one needs ACTIVATE_SURVEY.
        if (Can(activeNow ? "DEACTIVATE_SURVEY" : "ACTIVATE_SURVEY"))
        {
            Button toggle = new() { Content = activeNow ? "Deactivate" : "Activate" };
            if (activeNow) toggle.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 35, 24));
            toggle.Click += async (_, _) =>
            {
                string verb = activeNow ? "Deactivate" : "Activate";
                if (!await Dialogs.ConfirmAsync(XamlRoot, verb + " Survey", verb + " the survey \"" + survey.Name + "\"?")) return;
                try
                {
                    // Passes the opposite of the current state, so an inactive survey is sent
                    // true.
                    await SurveysApi.SurveyCommandAsync(App.Api, survey.Id, !activeNow);
                    await Dialogs.DoneAsync(XamlRoot, "Survey Updated", "\"" + survey.Name + "\" has been updated.");
                    // Reloads before rebuilding so that the status label and toggle reflect the
                    // server's result.
                    survey = await SurveysApi.SurveyAsync(App.Api, survey.Id);
                    Build();
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, ex);
                }
            };
            actions.Children.Add(toggle);
        }
        return actions;
    }

    void AddQuestion(SurveyQuestion q)
    {
        // The removal callback drops the editor from both lists, then renumbers. For example,
        // removing the second of three cards turns the third one into "Question 2".
        QuestionEditor editor = new(q, Viewing, questions.Count + 1, e =>
        {
            questions.Remove(e);
            questionsPanel.Children.Remove(e.Card);
            Renumber();
        });
        questions.Add(editor);
        questionsPanel.Children.Add(editor.Card);
    }

    void Renumber()
    {
        // Only updates heading text. The automation id assigned in the editor's constructor keeps
        // the original number.
        for (int i = 0; i < questions.Count; i++) questions[i].Number(i + 1);
    }

    async Task Save()
    {
        // Captures the current box text from every editor in the order they are displayed.
        List<SurveyQuestion> list = questions.Select(q => q.Value).ToList();
        // Validation receives the key, name, country and questions but not the description.
        IReadOnlyList<string> errors = SurveysApi.Validate(key.Text, name.Text, country.Text, list);
        if (errors.Count > 0)
        {
            // All errors are joined with spaces into one message, and nothing is sent.
            FormLayout.Show(problem, string.Join(" ", errors));
            return;
        }
        // Create versus update is decided only by whether a survey was loaded.
        bool create = survey == null;
        if (!await Dialogs.ConfirmAsync(XamlRoot, create ? "Create Survey" : "Update Survey",
                (create ? "Create" : "Save") + " the survey \"" + name.Text.Trim() + "\"?"))
            return;
        try
        {
            // In create mode survey?.Id is null, and the returned id is used below.
            long id = await SurveysApi.SaveSurveyAsync(App.Api, survey?.Id,
                SurveysApi.Body(key.Text, name.Text, country.Text, description.Text, list));
            await Dialogs.DoneAsync(XamlRoot, create ? "Survey Created" : "Survey Updated",
                "\"" + name.Text.Trim() + "\" was saved.");
            Frame.GoBack();
            // After going back, a newly created survey with a positive id is opened in view mode.
            // Updates just return to the previous page.
            if (create && id > 0) Frame.Navigate(typeof(SurveyPage), new SurveyRef(id, false));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    sealed class QuestionEditor
    {
        public readonly Border Card;
        readonly bool readOnly;
        readonly TextBlock heading = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        readonly TextBox key = new() { Header = "Key" };
        readonly TextBox text = new() { Header = "Question" };
        readonly TextBox description = new() { Header = "Description" };
        readonly StackPanel answers = new() { Spacing = 8 };
        /// <summary>
        /// Each row keeps its two boxes together with its Grid, and the Grid reference identifies
        /// the row when it is removed.
        /// </summary>
        readonly List<(TextBox Answer, TextBox Value, Grid Row)> rows = new();

        public QuestionEditor(SurveyQuestion q, bool readOnly, int number, Action<QuestionEditor> remove)
        {
            this.readOnly = readOnly;
            key.Text = q.Key;
            text.Text = q.Text;
            description.Text = q.Description;
            key.IsReadOnly = text.IsReadOnly = description.IsReadOnly = readOnly;
            // The id is assigned once from the starting number, so it is not changed when
            // questions are renumbered.
            AutomationProperties.SetAutomationId(text, "SurveyQuestion" + number);
            Number(number);
            Grid top = new();
            top.ColumnDefinitions.Add(new());
            top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            top.Children.Add(heading);
            if (!readOnly)
            {
                Button remove_ = new() { Content = "Remove Question" };
                remove_.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 35, 24));
                // Removal is delegated to the page, which owns both the editor list and the panel.
                remove_.Click += (_, _) => remove(this);
                Grid.SetColumn(remove_, 1);
                top.Children.Add(remove_);
            }
            Grid fields = new() { ColumnSpacing = 12 };
            fields.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            fields.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
            fields.Children.Add(key);
            Grid.SetColumn(text, 1);
            fields.Children.Add(text);
            key.HorizontalAlignment = text.HorizontalAlignment = HorizontalAlignment.Stretch;
            StackPanel inner = new()
            {
                Spacing = 10,
                Children =
                {
                    top, fields, description,
                    new TextBlock { Text = "Answers", Opacity = 0.75, FontSize = 12 },
                    answers
                }
            };
            // Rows go into the answers panel, which sits above the Add Answer button, so new
            // answers always appear before the button.
            foreach (SurveyResponse r in q.Responses) AddAnswer(r);
            if (!readOnly)
            {
                Button add = new() { Content = "Add Answer" };
                add.Click += (_, _) => AddAnswer(new SurveyResponse("", ""));
                inner.Children.Add(add);
            }
            Card = new Border
            {
                Child = inner, Padding = new(16), CornerRadius = new(8),
                BorderThickness = new(1), BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"]
            };
        }

        public void Number(int n) => heading.Text = "Question " + n;

        void AddAnswer(SurveyResponse r)
        {
            TextBox answer = new() { PlaceholderText = "Answer", Text = r.Text, IsReadOnly = readOnly, HorizontalAlignment = HorizontalAlignment.Stretch };
            TextBox value = new() { PlaceholderText = "Score", Text = r.Value, IsReadOnly = readOnly, Width = 110 };
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(answer);
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            if (!readOnly)
            {
                Button delete = new() { Content = "Remove" };
                delete.Click += (_, _) =>
                {
                    // Matches rows by Grid reference, so the row removed from the list is exactly
                    // the one removed from the panel.
                    rows.RemoveAll(x => x.Row == row);
                    answers.Children.Remove(row);
                };
                Grid.SetColumn(delete, 2);
                row.Children.Add(delete);
            }
            rows.Add((answer, value, row));
            answers.Children.Add(row);
        }

        /// <summary>
        /// Builds a new SurveyQuestion from the current, untrimmed text on every read, keeping
        /// answers in row order.
        /// </summary>
        public SurveyQuestion Value => new(key.Text, text.Text, description.Text,
            rows.Select(r => new SurveyResponse(r.Answer.Text, r.Value.Text)).ToList());
    }
}
