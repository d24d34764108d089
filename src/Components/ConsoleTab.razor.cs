/*
 * Renders a console view for a Session: a log of ConsoleMessages, a suggestion list fed by
 * Session.ConsoleComplete, a command input, and a toolbar with level toggles, a text filter and a
 * clear button. Text typed into the input goes through the TextInput setter, which asks the
 * Session for completions. ConsoleInputKeyDown routes each key press to one of several actions:
 * submitting a command, accepting a suggestion, moving through suggestions or history, or bringing
 * a sandbox process window to the front. The hide flags, FilterText and SelectedItem belong to
 * each instance, but CommandHistory is static and so is shared by every ConsoleTab.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sandbox.Rcon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using System.Runtime.InteropServices;
using Microsoft.JSInterop;

namespace ConsoleShared.Components
{
	public class ConsoleTab : ConsoleTabComponent
	{
		[Inject] IJSRuntime JSRuntime { get; set; }
		[Inject] JsInterop JsInterop { get; set; }

		/// <summary>
		/// Filled by the element reference capture on the command input, so it holds a usable
		/// reference only after a render has completed.
		/// </summary>
		ElementReference InputField;

		string Key;
		/// <summary>
		/// Backing field for TextInput; code that changes the text without wanting a new
		/// autocomplete request writes this field directly.
		/// </summary>
		string textInput = "";


		/// <summary>
		/// Toggled by the toolbar counters; each removes a level from FilteredConsoleMessages but
		/// not from the counts shown.
		/// </summary>
		bool HideErrors { get; set; }
		bool HideWarnings { get; set; }
		bool HideInfo { get; set; }

		/// <summary>
		/// Static, so recorded commands and history navigation are shared by every ConsoleTab for
		/// the life of the process.
		/// </summary>
		static CommandHistory CommandHistory = new CommandHistory();


		/// <summary>
		/// Win32 call from user32.dll used by SwitchToGame, so it is available only on Windows.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Sequence numbers must stay fixed per call site so Blazor's diff can match elements
		/// between renders, which is why rows emitted in loops repeat the same numbers.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "consoletab");

			// output
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "consoleoutput");
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "content");

			// Each row is keyed on its ConsoleEntry with SetKey, so rows keep their DOM elements
			// when filters change or older entries leave the window.
			foreach (var line in FilteredConsoleMessages())
			{
				builder.OpenElement(6, "div");
				builder.AddAttribute(7, "class", "level-" + line.Level);
				builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectEntry(line)));
				builder.SetKey(line);

				builder.OpenElement(9, "div");
				builder.AddAttribute(10, "class", "time");
				builder.AddContent(11, line.Time);
				builder.CloseElement();

				builder.OpenElement(12, "div");
				builder.AddAttribute(13, "class", "logger");
				builder.AddContent(14, line.Logger);
				builder.CloseElement();

				builder.OpenElement(15, "div");
				builder.AddAttribute(16, "class", "message");
				builder.AddContent(17, line.Message);
				builder.CloseElement();

				builder.CloseElement();
			}

			builder.CloseElement();
			builder.CloseElement();

			// input
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "consoleinput");

			if (Session.ConsoleComplete.Count > 0)
			{
				builder.OpenElement(20, "div");
				builder.AddAttribute(21, "class", "autocomplete");

				foreach (var option in Session.ConsoleComplete)
				{
					builder.OpenElement(22, "div");
					// The highlighted option is whichever equals SelectedItem, which the arrow
					// keys set in AutoCompleteMove.
					builder.AddAttribute(23, "class", SelectedItem == option ? "selected" : "");
					builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectAutoComplete(option, false)));
					builder.SetKey(option);

					builder.OpenElement(25, "div");
					builder.AddAttribute(26, "class", "title");
					builder.AddContent(27, option.Name);
					builder.AddContent(28, " ");
					builder.OpenElement(29, "span");
					builder.AddAttribute(30, "class", "value");
					builder.AddContent(31, option.Value);
					builder.CloseElement();
					builder.CloseElement();

					builder.OpenElement(32, "div");
					builder.AddAttribute(33, "class", "subtitle");
					builder.AddContent(34, option.Help);
					builder.CloseElement();

					builder.CloseElement();
				}

				builder.CloseElement();
			}

			builder.OpenElement(35, "input");
			// Blazor omits a boolean attribute whose value is false, so the input is enabled only
			// while the Session is connected.
			builder.AddAttribute(36, "disabled", !Session.IsConnected);
			builder.AddAttribute(37, "name", "ConsoleInput");
			builder.AddAttribute(38, "type", "text");
			builder.AddAttribute(39, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ConsoleInputKeyDown));
			builder.AddAttribute(40, "placeholder", "Command...");
			builder.AddAttribute(41, "autocomplete", "off");
			// Two-way binding written by hand: value renders from TextInput and oninput writes
			// back through its setter; SetUpdatesAttributeName tells Blazor the browser changes
			// value itself.
			builder.AddAttribute(42, "value", BindConverter.FormatValue(TextInput));
			builder.AddAttribute(43, "oninput", EventCallback.Factory.CreateBinder(this, value => TextInput = value, TextInput));
			builder.SetUpdatesAttributeName("value");
			builder.AddElementReferenceCapture(44, value => InputField = value);
			builder.CloseElement();

			builder.CloseElement();

			// toolbar
			builder.OpenElement(45, "div");
			builder.AddAttribute(46, "class", "toolbar");

			builder.OpenElement(47, "div");
			builder.AddAttribute(48, "class", "messages");

			builder.OpenElement(49, "div");
			builder.AddAttribute(50, "class", "errors " + (HideErrors ? "off" : ""));
			builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HideErrors = !HideErrors));
			// Counts cover all ConsoleMessages, not the filtered list, so they stay the same when
			// a level is hidden.
			builder.AddContent(52, Session.ConsoleMessages.Count(x => x.IsError));
			builder.CloseElement();

			builder.OpenElement(53, "div");
			builder.AddAttribute(54, "class", "warning  " + (HideWarnings ? "off" : ""));
			builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HideWarnings = !HideWarnings));
			builder.AddContent(56, Session.ConsoleMessages.Count(x => x.IsWarning));
			builder.CloseElement();

			builder.OpenElement(57, "div");
			builder.AddAttribute(58, "class", "info  " + (HideInfo ? "off" : ""));
			builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => HideInfo = !HideInfo));
			builder.AddContent(60, Session.ConsoleMessages.Count(x => x.IsMessage));
			builder.CloseElement();

			builder.CloseElement();

			builder.OpenElement(61, "input");
			builder.AddAttribute(62, "style", "flex-grow: 1;");
			builder.AddAttribute(63, "type", "search");
			builder.AddAttribute(64, "placeholder", "Filter..");
			builder.AddAttribute(65, "value", BindConverter.FormatValue(FilterText));
			builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, value => FilterText = value, FilterText));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();

			builder.OpenElement(67, "button");
			builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ClearConsole()));
			builder.AddContent(69, "Clear");
			builder.CloseElement();

			builder.CloseElement();

			builder.CloseElement();
		}

		/// <summary>
		/// Element references are assigned only after rendering, so the input is passed to the
		/// ConsoleTab.Install script here, on the first render only.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
				await JSRuntime.InvokeVoidAsync("ConsoleTab.Install", InputField);
		}

		public String FilterText;

		public string TextInput
		{
			get => textInput;
			set
			{
				textInput = value;
				// Each keystroke arriving through oninput requests completions; the
				// null-conditional skips this when no Session is set.
				Session?.AutoComplete(value);
			}
		}

		public AutoComplete SelectedItem { get; set; }


		/// <summary>
		/// Filters chain lazily and run when rendering enumerates them. TakeLast(1000) applies
		/// after filtering: from 1500 messages with 300 hidden errors, 1200 remain and the newest
		/// 1000 of those are shown.
		/// </summary>
		public IEnumerable<ConsoleEntry> FilteredConsoleMessages()
		{
			var filtered = Session.ConsoleMessages.AsEnumerable();

			if (!string.IsNullOrWhiteSpace(FilterText))
			{
				filtered = filtered.Where(x => x.Message.Contains(FilterText, StringComparison.InvariantCultureIgnoreCase));
			}

			if (HideErrors)
				filtered = filtered.Where(x => !x.IsError);

			if (HideWarnings)
				filtered = filtered.Where(x => !x.IsWarning);

			if (HideInfo)
				filtered = filtered.Where(x => !x.IsMessage);

			return filtered.TakeLast(1000);
		}

		/// <summary>
		/// Keys are checked in priority order: backtick, then Enter with a highlighted suggestion,
		/// plain Enter, the arrow keys, and finally any other key, which clears the highlight.
		/// </summary>
		void ConsoleInputKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
		{
			Key = args.Key;

			JsInterop.ConsoleLog(Key);

			bool isEnter = args.Key == "Enter" || args.Key == "Return";
			bool isBacktick = args.Key == "`";
			if (isBacktick)
			{
				SwitchToGame();
			}
			else if (isEnter && SelectedItem != null)
			{
				SelectAutoComplete(SelectedItem, true);
			}
			else if (isEnter)
			{
				// The command is recorded before it is sent; the text is then reset through the
				// field, so clearing the box sends no empty autocomplete request.
				CommandHistory.OnCommand(TextInput);

				Session.SubmitCommand(TextInput);
				textInput = "";
				Session.ConsoleComplete.Clear();
				SelectedItem = null;
			}
			else if (args.Key == "ArrowUp")
			{
				AutoCompleteMove(-1);
			}
			else if (args.Key == "ArrowDown")
			{
				AutoCompleteMove(1);
			}
			else
			{
				// A single-character key pressed while a suggestion is highlighted accepts it and
				// appends the key, e.g. highlighted "help" plus a space gives "help ".
				if (args.Key.Length == 1 && SelectedItem != null)
				{
					Session.ConsoleComplete.Clear();
					textInput = SelectedItem.Name + args.Key;
				}

				SelectedItem = null;
			}
		}

		/// <summary>
		/// With submit set, the suggestion's name is recorded and sent and the input cleared;
		/// otherwise the name goes into the input for editing. In both cases the suggestions are
		/// cleared and focus returns to the input.
		/// </summary>
		void SelectAutoComplete(AutoComplete item, bool submit)
		{
			if (submit)
			{
				CommandHistory.OnCommand(item.Name);

				Session.SubmitCommand(item.Name);
				Session.ConsoleComplete.Clear();
				textInput = "";
			}
			else
			{
				Session.ConsoleComplete.Clear();
				textInput = item.Name;
			}

			SelectedItem = null;

			JsInterop.TryFocusConsoleInput();
		}

		/// <summary>
		/// With no suggestions the arrows walk CommandHistory, replacing the text only when it has
		/// a current entry; otherwise they cycle the highlight.
		/// </summary>
		void AutoCompleteMove(int i)
		{
			// change the history
			if (Session.ConsoleComplete.Count == 0)
			{
				CommandHistory.Move(i);

				if (CommandHistory.Current != null)
					textInput = CommandHistory.Current;

				SelectedItem = null;
				return;
			}

			// A negative index means nothing is highlighted yet, so Down starts at the first
			// suggestion and Up at the last.
			var current = Session.ConsoleComplete.IndexOf(SelectedItem);

			if (current < 0)
			{
				if (i > 0)
					SelectedItem = Session.ConsoleComplete.First();
				else
					SelectedItem = Session.ConsoleComplete.Last();
				return;
			}

			// With 3 suggestions and index 2 highlighted, Down gives 3, which wraps to 0; Up from
			// 0 gives -1, which wraps to 2.
			current += i;

			if (current < 0)
				current = Session.ConsoleComplete.Count - 1;

			if (current >= Session.ConsoleComplete.Count)
				current = 0;

			SelectedItem = Session.ConsoleComplete[current];
			return;
		}

		/// <summary>
		/// Only the first process named sandbox is brought forward, because of the break, but every
		/// Process object returned is disposed afterwards.
		/// </summary>
		void SwitchToGame()
		{
			var sandboxProcesses = Process.GetProcessesByName("sandbox");
			foreach (var process in sandboxProcesses)
			{
				// Swaps to running process
				SetForegroundWindow(process.MainWindowHandle);
				break;
			}

			foreach (var process in sandboxProcesses)
				process.Dispose();
		}

		void ClearConsole()
		{
			Session.ConsoleMessages.Clear();
		}

		/// <summary>
		/// Wraps the clicked entry in a ConsoleOutput sheet and hands it to the Session's
		/// PropertySheet.
		/// </summary>
		void SelectEntry( ConsoleEntry e )
		{
			var sheet = new Sandbox.Rcon.PropertySheet()
			{
				Name = "Console Output",
				Type = "ConsoleOutput",
				Target = e
			};
			Session.PropertySheet.Access( sheet );
		}
	}
}
