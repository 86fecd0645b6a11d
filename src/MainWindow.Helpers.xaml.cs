/*
 * Static helpers for MainWindow: they collect the TextBlocks inside a tree of elements, build body
 * and caption TextBlocks, format tag counts and localized file lines, and parse a data template
 * for history rows. The helpers share no state with one another.
 */
using System;
using System.Collections.Generic;
using PelraTia.App.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Microsoft.Windows.Storage.Pickers;
using WinRT.Interop;

namespace PelraTia.App;

public sealed partial class MainWindow : Window
{
	internal static readonly TimeSpan SignInParkCap = TimeSpan.FromSeconds(2);

	private static readonly TimeSpan InstallerWaitStep = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// Walks Panel children, a Border's child and a ScrollViewer's content depth-first, in child
	/// order. Any other type, including null, yields nothing, so text inside a type not listed here
	/// is not found.
	/// </summary>
	private static IEnumerable<TextBlock> TextIn(object? e)
	{
		switch (e)
		{
			case TextBlock tb: return [tb];
			case Panel panel: return System.Linq.Enumerable.SelectMany(panel.Children, static c => TextIn(c));
			case Border border: return TextIn(border.Child);
			case ScrollViewer sv: return TextIn(sv.Content);
			default: return [];
		}
	}

	/// <summary>
	/// Counts exact, case-sensitive matches. For example, tag "new" found twice gives "2 new", and
	/// no match gives an empty string.
	/// </summary>
	private static string TagCount(string tag, IEnumerable<string> tags)
	{
		int n = System.Linq.Enumerable.Count(tags, t => t == tag);
		return n > 0 ? $"{n} " + tag : "";
	}

	private static string LineText(FilesLine line, AppModel m) => m.Strings.Fill(line.Key, line.Vars);

	/// <summary>
	/// The secondary brush is applied only when dim is true; otherwise the block keeps its
	/// inherited foreground.
	/// </summary>
	private static TextBlock Drawn(string text, Brush secondary, bool dim = false, string? tag = null)
	{
		var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Tag = tag };
		if (dim) { block.Foreground = secondary; }
		return block;
	}

	private static TextBlock Note(string text, string? tag, Style caption, Brush secondary) =>
		new() { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left, Style = caption, Foreground = secondary, Tag = tag };

	/// <summary>
	/// The template is parsed again on each call. Its bindings read When, Preview, Tag, Hint and
	/// HasTag from each row item.
	/// </summary>
	private static DataTemplate HistoryRowTemplate() =>
		(DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
			"<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
			"<Grid ToolTipService.ToolTip=\"{Binding Hint}\">" +
			"<Grid.ColumnDefinitions><ColumnDefinition Width=\"Auto\"/><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>" +
			"<TextBlock Grid.Column=\"0\" Text=\"{Binding When}\"/>" +
			"<TextBlock Grid.Column=\"1\" Text=\"{Binding Preview}\"/>" +
			"<Border Grid.Column=\"2\" Visibility=\"{Binding HasTag}\"><TextBlock Text=\"{Binding Tag}\"/></Border>" +
			"</Grid>" +
			"</DataTemplate>");
}
