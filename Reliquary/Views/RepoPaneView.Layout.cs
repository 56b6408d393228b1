/*
 * Builds the repository pane's whole visual tree in code. An error banner is docked at the top,
 * with a grid below: a fixed 330-pixel left column holds three tabs (changes with a commit form,
 * history, and issues with a new-issue form), and a detail area fills the right. Every dynamic
 * value is a Binding by property name against the DataContext, and colours are dynamic resources
 * so they follow theme changes. BuildLayout assigns the four internal fields and registers them in
 * a NameScope, so the fields stay null until it has run. Row visuals come from the BuildFileRow,
 * BuildCommitRow, BuildIssueRow, BuildDiffLine and BuildCommentRow methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Reliquary.Core.Dto;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class RepoPaneView : UserControl
{
	/// <summary>
	/// Set by BuildLayout and also registered by name; null until it runs.
	/// </summary>
	internal TabControl Tabs;
	internal ListBox ChangesList;
	internal ListBox HistoryList;
	internal ListBox IssuesList;

	/// <summary>
	/// Creates every control, then sets Content and attaches the name scope last, so the fields
	/// above are valid only after it returns.
	/// </summary>
	private void BuildLayout()
	{
		// Collects the names of the four controls kept in fields. It is attached to this view only
		// after Content is set.
		var names = new NameScope();

		// Error banner across the top of the pane
		var errorBanner = new Border
		{
			[DockPanel.DockProperty] = Dock.Top,
			[!Border.BackgroundProperty] = Resource("AppDangerBg"),
			[!Border.BorderBrushProperty] = Resource("AppDanger"),
			BorderThickness = new Thickness(0, 0, 0, 1),
			Padding = new Thickness(14, 8),
			[!Visual.IsVisibleProperty] = new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty },
			Child = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				Children =
				{
					new SelectableTextBlock
					{
						// The message takes the star column, wraps, and is capped at 120 pixels
						// high. The close button sits in the Auto column and runs
						// DismissErrorCommand. The whole banner is visible only while Error is a
						// non-empty string.
						[Grid.ColumnProperty] = 0,
						[!TextBlock.TextProperty] = new Binding("Error"),
						Classes = { "mono" },
						FontSize = 12,
						[!TextBlock.ForegroundProperty] = Resource("AppDanger"),
						TextWrapping = TextWrapping.Wrap,
						MaxHeight = 120,
					},
					new Button
					{
						[Grid.ColumnProperty] = 1,
						Classes = { "rail" },
						VerticalAlignment = VerticalAlignment.Top,
						Margin = new Thickness(8, 0, 0, 0),
						[!Button.CommandProperty] = new Binding("DismissErrorCommand"),
						[ToolTip.TipProperty] = "Скрыть",
						Content = new PathIcon { Data = FindIcon("IcoClose"), Width = 11, Height = 11 },
					},
				},
			},
		};

		// Changes tab
		ChangesList = new ListBox
		{
			Name = "ChangesList",
			[!ItemsControl.ItemsSourceProperty] = new Binding("Changes"),
			[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedFile", BindingMode.TwoWay),
			Padding = new Thickness(6, 4),
			ItemTemplate = new FuncDataTemplate<FileRowViewModel>((_, _) => BuildFileRow()),
		};

		// The DockPanel docks children in order. The commit form goes to the bottom first, then
		// the count header and the ignore suggestion stack at the top. The last child, the list
		// with its empty state, fills what is left.
		var changesTab = new TabItem
		{
			Header = "Изменения",
			Content = new DockPanel
			{
				Children =
				{
					new Border
					{
						// Two-column grid: the initials circle sits in the Auto column, and
						// Summary, Details and the commit button stack in the star column over
						// three rows. The button is enabled by CanCommit as well as by its
						// command.
						[DockPanel.DockProperty] = Dock.Bottom,
						[!Border.BackgroundProperty] = Resource("AppSurface"),
						[!Border.BorderBrushProperty] = Resource("AppBorder"),
						BorderThickness = new Thickness(0, 1, 0, 0),
						Padding = new Thickness(12),
						Child = new Grid
						{
							ColumnDefinitions = new ColumnDefinitions("Auto,*"),
							RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
							ColumnSpacing = 10,
							RowSpacing = 8,
							Children =
							{
								new Border
								{
									// A 24 by 24 border with corner radius 12 makes a circle
									// holding AuthorInitials.
									[Grid.RowProperty] = 0,
									[Grid.ColumnProperty] = 0,
									Width = 24,
									Height = 24,
									CornerRadius = new CornerRadius(12),
									[!Border.BackgroundProperty] = Resource("AppAccentSoft"),
									VerticalAlignment = VerticalAlignment.Top,
									Child = new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("AuthorInitials"),
										FontSize = 11,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = Resource("AppAccent"),
										HorizontalAlignment = HorizontalAlignment.Center,
										VerticalAlignment = VerticalAlignment.Center,
									},
								},
								new TextBox
								{
									[Grid.RowProperty] = 0,
									[Grid.ColumnProperty] = 1,
									[!TextBox.TextProperty] = new Binding("Summary", BindingMode.TwoWay),
									Watermark = "Краткое описание (обязательно)",
								},
								new TextBox
								{
									[Grid.RowProperty] = 1,
									[Grid.ColumnProperty] = 1,
									[!TextBox.TextProperty] = new Binding("Details", BindingMode.TwoWay),
									Watermark = "Подробности (необязательно)",
									AcceptsReturn = true,
									MaxHeight = 90,
									TextWrapping = TextWrapping.Wrap,
								},
								new Button
								{
									[Grid.RowProperty] = 2,
									[Grid.ColumnProperty] = 1,
									Classes = { "primary" },
									HorizontalAlignment = HorizontalAlignment.Stretch,
									[!ContentControl.ContentProperty] = new Binding("CommitButtonText"),
									[!Button.CommandProperty] = new Binding("CommitCommand"),
									[!InputElement.IsEnabledProperty] = new Binding("CanCommit"),
								},
							},
						},
					},
					new Border
					{
						[DockPanel.DockProperty] = Dock.Top,
						Padding = new Thickness(12, 10, 12, 8),
						[!Border.BorderBrushProperty] = Resource("AppBorder"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new Grid
						{
							ColumnDefinitions = new ColumnDefinitions("*,Auto"),
							Children =
							{
								new TextBlock
								{
									// StringFormat places Changes.Count into the label text.
									[Grid.ColumnProperty] = 0,
									VerticalAlignment = VerticalAlignment.Center,
									[!TextBlock.TextProperty] = new Binding("Changes.Count") { StringFormat = "Изменённых файлов: {0}" },
									Classes = { "muted" },
									FontSize = 12,
								},
								new StackPanel
								{
									[Grid.ColumnProperty] = 1,
									Orientation = Orientation.Horizontal,
									Spacing = 2,
									Children =
									{
										new Button
										{
											// Icon-only buttons whose tooltip is their only text;
											// they invoke CheckAllCommand or UncheckAllCommand.
											Classes = { "rail" },
											Width = 30,
											Height = 26,
											[ToolTip.TipProperty] = "Выбрать все",
											[!Button.CommandProperty] = new Binding("CheckAllCommand"),
											Content = new PathIcon { Data = FindIcon("IcoPlus"), Width = 13, Height = 13 },
										},
										new Button
										{
											Classes = { "rail" },
											Width = 30,
											Height = 26,
											[ToolTip.TipProperty] = "Снять все",
											[!Button.CommandProperty] = new Binding("UncheckAllCommand"),
											Content = new PathIcon { Data = FindIcon("IcoMin"), Width = 13, Height = 13 },
										},
									},
								},
							},
						},
					},
					new Border
					{
						[DockPanel.DockProperty] = Dock.Top,
						Padding = new Thickness(12, 8),
						[!Border.BackgroundProperty] = Resource("AppAccentSoft"),
						[!Border.BorderBrushProperty] = Resource("AppBorder"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						[!Visual.IsVisibleProperty] = new Binding("IgnoreSuggestion") { Converter = StringConverters.IsNotNullOrEmpty },
						Child = new StackPanel
						{
							Spacing = 6,
							Children =
							{
								new TextBlock
								{
									// The bar is shown only while IgnoreSuggestion is non-empty,
									// and its text is the suggestion itself. One button applies
									// the template and the other dismisses the suggestion.
									[!TextBlock.TextProperty] = new Binding("IgnoreSuggestion"),
									FontSize = 12,
									TextWrapping = TextWrapping.Wrap,
								},
								new StackPanel
								{
									Orientation = Orientation.Horizontal,
									Spacing = 6,
									Children =
									{
										new Button
										{
											Classes = { "primary" },
											Content = "Добавить .gitignore",
											[!Button.CommandProperty] = new Binding("ApplyIgnoreTemplateCommand"),
										},
										new Button
										{
											Content = "Не нужно",
											[!Button.CommandProperty] = new Binding("DismissIgnoreSuggestionCommand"),
										},
									},
								},
							},
						},
					},
					new Panel
					{
						Children =
						{
							ChangesList,
							new StackPanel
							{
								[!Visual.IsVisibleProperty] = new Binding("!HasChanges"),
								VerticalAlignment = VerticalAlignment.Center,
								HorizontalAlignment = HorizontalAlignment.Center,
								Spacing = 6,
								MaxWidth = 220,
								Children =
								{
									new TextBlock
									{
										// This empty state overlays ChangesList in the same Panel,
										// since a Panel stacks its children on top of each other.
										// The ! in its binding shows it only while HasChanges is
										// false.
										Text = "Нет изменений",
										Classes = { "h2" },
										HorizontalAlignment = HorizontalAlignment.Center,
									},
									new TextBlock
									{
										Text = "Рабочая копия совпадает с последним коммитом.",
										Classes = { "muted" },
										FontSize = 12,
										TextAlignment = TextAlignment.Center,
										TextWrapping = TextWrapping.Wrap,
									},
								},
							},
						},
					},
				},
			},
		};

		// History tab
		HistoryList = new ListBox
		{
			Name = "HistoryList",
			[!ItemsControl.ItemsSourceProperty] = new Binding("History"),
			[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCommit", BindingMode.TwoWay),
			Padding = new Thickness(6, 0),
			ItemTemplate = new FuncDataTemplate<CommitRowViewModel>((_, _) => BuildCommitRow()),
		};

		// The check box is docked top and the note docked bottom; HistoryList, as the last child,
		// fills the middle. The note's number is CommitGraph.Window, read once when the layout is
		// built; only the note's visibility, HistoryHasOlder, is bound.
		var historyTab = new TabItem
		{
			Header = "История",
			Content = new DockPanel
			{
				Children =
				{
					new CheckBox
					{
						// Two-way bound, so toggling it writes HistoryAllBranches back to the view
						// model.
						[DockPanel.DockProperty] = Dock.Top,
						Margin = new Thickness(12, 8),
						Content = "Все ветки",
						[!ToggleButton.IsCheckedProperty] = new Binding("HistoryAllBranches", BindingMode.TwoWay),
					},
					new TextBlock
					{
						[DockPanel.DockProperty] = Dock.Bottom,
						Margin = new Thickness(12, 6),
						Classes = { "muted" },
						FontSize = 11,
						Text = $"показаны последние {Reliquary.Core.Git.CommitGraph.Window} коммитов",
						[!Visual.IsVisibleProperty] = new Binding("HistoryHasOlder"),
					},
					HistoryList,
				},
			},
		};

		// Issues tab
		IssuesList = new ListBox
		{
			Name = "IssuesList",
			[!ItemsControl.ItemsSourceProperty] = new Binding("Issues"),
			[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedIssue", BindingMode.TwoWay),
			Padding = new Thickness(6, 4),
			ItemTemplate = new FuncDataTemplate<IssueRowViewModel>((_, _) => BuildIssueRow()),
		};

		// Same arrangement as the changes tab: the new-issue form is docked at the bottom, and the
		// list with its empty state fills the rest.
		var issuesTab = new TabItem
		{
			Header = "Задачи",
			Content = new DockPanel
			{
				Children =
				{
					new Border
					{
						[DockPanel.DockProperty] = Dock.Bottom,
						[!Border.BackgroundProperty] = Resource("AppSurface"),
						[!Border.BorderBrushProperty] = Resource("AppBorder"),
						BorderThickness = new Thickness(0, 1, 0, 0),
						Padding = new Thickness(12),
						Child = new Grid
						{
							RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
							RowSpacing = 8,
							Children =
							{
								new TextBox
								{
									// Title, body and the create button occupy rows 0 to 2 of a
									// single-column grid. The button is also gated by
									// CanCreateIssue.
									[Grid.RowProperty] = 0,
									[!TextBox.TextProperty] = new Binding("NewIssueTitle", BindingMode.TwoWay),
									Watermark = "Заголовок задачи (обязательно)",
								},
								new TextBox
								{
									[Grid.RowProperty] = 1,
									[!TextBox.TextProperty] = new Binding("NewIssueBody", BindingMode.TwoWay),
									Watermark = "Описание (необязательно)",
									AcceptsReturn = true,
									MaxHeight = 90,
									TextWrapping = TextWrapping.Wrap,
								},
								new Button
								{
									[Grid.RowProperty] = 2,
									Classes = { "primary" },
									HorizontalAlignment = HorizontalAlignment.Stretch,
									Content = "Создать задачу",
									[!Button.CommandProperty] = new Binding("CreateIssueCommand"),
									[!InputElement.IsEnabledProperty] = new Binding("CanCreateIssue"),
								},
							},
						},
					},
					new Panel
					{
						Children =
						{
							IssuesList,
							new StackPanel
							{
								[!Visual.IsVisibleProperty] = new Binding("!Issues.Count"),
								VerticalAlignment = VerticalAlignment.Center,
								HorizontalAlignment = HorizontalAlignment.Center,
								Spacing = 6,
								MaxWidth = 220,
								Children =
								{
									new TextBlock
									{
										// The empty state binds !Issues.Count. The negation treats
										// a count of 0 as false, so the panel shows only when
										// there are no issues.
										Text = "Задач пока нет",
										Classes = { "h2" },
										HorizontalAlignment = HorizontalAlignment.Center,
									},
									new TextBlock
									{
										Text = "Заведите первую внизу.",
										Classes = { "muted" },
										FontSize = 12,
										TextAlignment = TextAlignment.Center,
										TextWrapping = TextWrapping.Wrap,
									},
								},
							},
						},
					},
				},
			},
		};

		// Zero padding lets the tab contents reach the border. The order of Items is the order of
		// the tab headers.
		Tabs = new TabControl
		{
			Name = "Tabs",
			Padding = new Thickness(0),
			Items = { changesTab, historyTab, issuesTab },
		};

		// Detail area on the right: diff, commit text or the chosen issue
		var detailPane = new DockPanel
		{
			[Grid.ColumnProperty] = 1,
			[!Panel.BackgroundProperty] = Resource("AppBg"),
			Children =
			{
				new Border
				{
					// Header strip over the detail area, shown while PaneHeaderVisible is true.
					// Long text is cut with an ellipsis rather than wrapped.
					[DockPanel.DockProperty] = Dock.Top,
					Padding = new Thickness(14, 9),
					[!Border.BorderBrushProperty] = Resource("AppBorder"),
					BorderThickness = new Thickness(0, 0, 0, 1),
					[!Visual.IsVisibleProperty] = new Binding("PaneHeaderVisible"),
					Child = new TextBlock
					{
						[!TextBlock.TextProperty] = new Binding("PaneHeader"),
						Classes = { "mono" },
						FontSize = 12,
						TextTrimming = TextTrimming.CharacterEllipsis,
					},
				},
				new Panel
				{
					Children =
					{
						new StackPanel
						{
							// The Panel stacks four views in one place, each shown by its own
							// flag: PaneEmpty, ShowDiff, ShowCard and ShowIssue. They overlap if
							// more than one flag is true.
							[!Visual.IsVisibleProperty] = new Binding("PaneEmpty"),
							VerticalAlignment = VerticalAlignment.Center,
							HorizontalAlignment = HorizontalAlignment.Center,
							Spacing = 6,
							MaxWidth = 300,
							Children =
							{
								new TextBlock
								{
									// The empty-state message comes from PaneEmptyText, centred
									// and wrapped within 300 pixels.
									[!TextBlock.TextProperty] = new Binding("PaneEmptyText"),
									Classes = { "muted" },
									TextAlignment = TextAlignment.Center,
									TextWrapping = TextWrapping.Wrap,
								},
							},
						},
						new ScrollViewer
						{
							[!Visual.IsVisibleProperty] = new Binding("ShowDiff"),
							HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
							Content = new ItemsControl
							{
								[!ItemsControl.ItemsSourceProperty] = new Binding("DiffLines"),
								Margin = new Thickness(0, 10),
								ItemTemplate = new FuncDataTemplate<DiffLine>((_, _) => BuildDiffLine()),
							},
						},
						new ScrollViewer
						{
							[!Visual.IsVisibleProperty] = new Binding("ShowCard"),
							Content = new SelectableTextBlock
							{
								[!TextBlock.TextProperty] = new Binding("CommitCardText"),
								Classes = { "mono" },
								FontSize = 12,
								Margin = new Thickness(14),
							},
						},
						new ScrollViewer
						{
							[!Visual.IsVisibleProperty] = new Binding("ShowIssue"),
							Content = new StackPanel
							{
								Margin = new Thickness(14),
								Spacing = 12,
								Children =
								{
									new Grid
									{
										// The issue title wraps in the star column; the state
										// toggle's text comes from ToggleIssueLabel.
										ColumnDefinitions = new ColumnDefinitions("*,Auto"),
										Children =
										{
											new TextBlock
											{
												// These bindings go through SelectedIssueDetail, so
												// they show nothing while it is null.
												[Grid.ColumnProperty] = 0,
												[!TextBlock.TextProperty] = new Binding("SelectedIssueDetail.Title"),
												Classes = { "h2" },
												TextWrapping = TextWrapping.Wrap,
											},
											new Button
											{
												[Grid.ColumnProperty] = 1,
												[!ContentControl.ContentProperty] = new Binding("ToggleIssueLabel"),
												[!Button.CommandProperty] = new Binding("ToggleIssueStateCommand"),
												Margin = new Thickness(8, 0, 0, 0),
											},
										},
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("SelectedIssueDetail.Number") { StringFormat = "#{0}" },
										Classes = { "muted" },
										FontSize = 12,
									},
									new SelectableTextBlock
									{
										[!TextBlock.TextProperty] = new Binding("SelectedIssueDetail.Body"),
										TextWrapping = TextWrapping.Wrap,
										FontSize = 13,
										[!Visual.IsVisibleProperty] = new Binding("SelectedIssueDetail.Body") { Converter = StringConverters.IsNotNullOrEmpty },
									},
									new Separator(),
									new ItemsControl
									{
										[!ItemsControl.ItemsSourceProperty] = new Binding("SelectedIssueDetail.CommentsThread"),
										ItemTemplate = new FuncDataTemplate<CommentInfo>((_, _) => BuildCommentRow()),
									},
									new Grid
									{
										ColumnDefinitions = new ColumnDefinitions("*,Auto"),
										ColumnSpacing = 8,
										Children =
										{
											new TextBox
											{
												// Comment box in the star column. The send button in
												// the Auto column is bottom-aligned, so it stays
												// beside the last line as the box grows to its
												// 80-pixel cap.
												[Grid.ColumnProperty] = 0,
												[!TextBox.TextProperty] = new Binding("NewCommentText", BindingMode.TwoWay),
												Watermark = "Написать комментарий…",
												AcceptsReturn = true,
												MaxHeight = 80,
												TextWrapping = TextWrapping.Wrap,
											},
											new Button
											{
												[Grid.ColumnProperty] = 1,
												Classes = { "primary" },
												Content = "Отправить",
												VerticalAlignment = VerticalAlignment.Bottom,
												[!Button.CommandProperty] = new Binding("PostCommentCommand"),
											},
										},
									},
								},
							},
						},
					},
				},
			},
		};

		// Root layout: the error banner is the first child, docked top. The grid, as the last
		// child, fills the rest with the fixed 330-pixel tab column and a star column for
		// detailPane.
		Content = new DockPanel
		{
			Children =
			{
				errorBanner,
				new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("330,*"),
					Children =
					{
						new Border
						{
							// A 1-pixel border on the right edge separates the tabs from the
							// detail area.
							[Grid.ColumnProperty] = 0,
							[!Border.BackgroundProperty] = Resource("AppBg"),
							[!Border.BorderBrushProperty] = Resource("AppBorder"),
							BorderThickness = new Thickness(0, 0, 1, 0),
							Child = Tabs,
						},
						detailPane,
					},
				},
			},
		};

		// Registered so the controls can be found through this view's name scope; setting Name
		// alone does not add them to the scope built here.
		names.Register("Tabs", Tabs);
		names.Register("ChangesList", ChangesList);
		names.Register("HistoryList", HistoryList);
		names.Register("IssuesList", IssuesList);
		// Attaching the scope to the view and completing it lets name lookups such as FindControl
		// resolve the four registered controls.
		NameScope.SetNameScope(this, names);
		names.Complete();
	}

	/// <summary>
	/// A DynamicResourceExtension used as a binding keeps the property tied to the resource key, so
	/// brushes change when the theme's resources change.
	/// </summary>
	private static IBinding Resource(string key) => new DynamicResourceExtension(key);

	/// <summary>
	/// Looks up the icon geometry from this control upward first, then in the application's
	/// resources. A missing key, or a value that is not a Geometry, yields null.
	/// </summary>
	private Geometry FindIcon(string key)
	{
		if (this.TryFindResource(key, out var value))
			return value as Geometry;

		return Application.Current?.FindResource(key) as Geometry;
	}
}
