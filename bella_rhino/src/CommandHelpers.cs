/*
 * Runs a Rhino command-line prompt that edits bella inputs and writes the edits into an
 * ArchivableDictionary. CommandSubOptions loops: it clears the GetOption, lets the caller-supplied
 * function build IOption wrappers, waits for the user to pick an option, and has the matching
 * wrapper read its new value. Each wrapper registers its Rhino option in its constructor and keeps
 * the returned index as CmdIdx. Each wrapper also keeps its starting value, so Changed compares
 * the current value against it. When anything changed, every wrapper's Apply is called on the
 * dictionary from getDict, and then the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using static bella_rhino.Extensions;
using static bella.bella;
using static bella.math;
using Input = bella.Input;
using Rgba = bella.Rgba;
using Command = Rhino.Commands.Command;
using Object = System.Object;

namespace bella_rhino
{
    internal static class CommandHelpers
    {
        /// <summary>
        /// Interactive mode keeps prompting until GetCommandLineOption returns anything other than
        /// Success. fnOpts is called again on each pass, so it must construct fresh wrappers
        /// against the given go, with starting values taken from the current model state.
        /// </summary>
        public static Result CommandSubOptions(string prompt, RunMode mode, Func<GetOption, List<IOption>> fnOpts, Func<ArchivableDictionary> getDict, Action a)
        {
            GetOption go = new GetOption();
            while (true)
            {
                // Clearing before fnOpts re-registers everything keeps option entries from piling
                // up on the prompt from one pass to the next.
                go.ClearCommandOptions();
                go.SetCommandPrompt(prompt);
                // Accepting nothing, points, numbers and strings lets Enter or typed input end the
                // Get. GetCommandLineOption maps any non-option result to Cancel, which ends the
                // loop.
                go.AcceptNothing(true);
                go.AcceptPoint(true);
                go.AcceptNumber(true, true);
                go.AcceptString(true);

                List<IOption> options = fnOpts(go);
                Result res = go.GetCommandLineOption(out CommandLineOption opt);
                if (res != Result.Success)
                {
                    return res;
                }

                // Only the wrapper whose CmdIdx equals the picked option's Index reads a value.
                // All others keep their starting values, so their Changed stays false. If none
                // matches, nothing is read.
                options.FirstOrDefault(x => opt.Index == x.CmdIdx)?.Read();

                if (options.Any(x => x.Changed))
                {
                    // getDict is fetched only when at least one wrapper changed. Apply is called
                    // on every wrapper, but each one writes only when its own Changed is true.
                    ArchivableDictionary d = getDict();
                    foreach (IOption option in options)
                        option.Apply(d);

                    // The callback runs after all writes have been applied to the dictionary.
                    a();
                }

                // A scripted run handles a single option pick and then returns.
                if (mode == RunMode.Scripted)
                {
                    return Result.Success;
                }
            }
        }

        /// <summary>
        /// Returns null when the ViewInfo or its Viewport is null.
        /// </summary>
        public static ArchivableDictionary UserDictionary(this ViewInfo viewInfo) => viewInfo?.Viewport?.UserDictionary;

        /// <summary>
        /// Succeeds only when the Get produced an option pick. Any other GetResult returns Cancel
        /// before CommandResult is checked. A pick that yields no Option object returns Failure.
        /// </summary>
        public static Result GetCommandLineOption(this GetOption go, out CommandLineOption opt)
        {
            opt = null;
            GetResult res = go.Get();
            if (res != GetResult.Option)
            {
                return Result.Cancel;
            }

            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            opt = go.Option();
            if (opt == null)
            {
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Unlike GetCommandLineOption, this ignores the GetResult and relies only on
        /// CommandResult. When that is Success, a null Option() returns Failure.
        /// </summary>
        public static Result GetCommandLineOptionV2(this GetOption go, out CommandLineOption opt)
        {
            opt = null;
            go.Get();
            if (go.CommandResult() != Result.Success)
            {
                return go.CommandResult();
            }

            opt = go.Option();
            if (opt == null)
            {
                return Result.Failure;
            }

            return Result.Success;
        }

        /// <summary>
        /// Wraps a Rhino list option over string choices and tracks the chosen position. An Index
        /// of -1 means no listed choice is selected.
        /// </summary>
        internal class CommandLineOptionList : IOption
        {
            public readonly GetOption Go;
            public readonly string Name;
            public readonly List<string> Options;
            /// <summary>
            /// Set when any choice is not a valid Rhino option value name. All choices are then
            /// shown with underscores removed. Value still returns the unsanitized entry, so "a_b"
            /// is shown as "ab" but stored as "a_b".
            /// </summary>
            public readonly bool NeedSanitize;
            public readonly int InitialIndex;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public List<string> SanitizedOptions => this.NeedSanitize
                ? this.Options.Select(x => Sanitize(x)).ToList()
                : this.Options;
            public int Index { get; private set; }
            public string Value => this.Index >= 0 && this.Index < this.Options.Count
                ? this.Options[this.Index]
                : string.Empty;
            public int CmdIdx { get; private set; }
            public bool Changed => this.Index != this.InitialIndex;

            public CommandLineOptionList(GetOption go, Input input, string name, string value, params string[] options)
            {
                foreach (string option in options)
                {
                    if (!CommandLineOption.IsValidOptionValueName(option))
                    {
                        this.NeedSanitize = true;
                    }
                }

                Go = go;
                Input = input;
                Name = name;
                this.Options = options?.ToList() ?? new List<string>();
                // With choices {"Low","High"}, a value of "High" gives InitialIndex 1. A value of
                // "Mid", or an empty one, gives -1, and Value is then the empty string.
                this.InitialIndex = !string.IsNullOrEmpty(value) && this.Options.Contains(value)
                    ? this.Options.IndexOf(value)
                    : -1;
                this.Index = this.InitialIndex;
                this.CmdIdx = go.AddOptionList(name, this.SanitizedOptions, this.Index);
            }

            private string Sanitize(string s)
            {
                return s?.Replace("_", "") ?? string.Empty;
            }

            public void Read()
            {
                // Falls back to index 0 when the GetOption has no current option.
                this.Index = this.Go.Option()?.CurrentListOptionIndex ?? 0;
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Wraps a Rhino double option for a numeric input. For enum inputs it accepts only values
        /// matching one of the enum items.
        /// </summary>
        internal class CommandLineOptionReal : IOption
        {
            public readonly GetOption Go;
            public readonly OptionDouble Option;
            public readonly string Name;
            public readonly double InitialValue;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public double Value { get; set; }
            public int CmdIdx { get; private set; }
            public bool Changed => this.InitialValue != this.Value;

            public CommandLineOptionReal(GetOption go, Input input, string name, double value, double? lowerLimit = null, double? upperLimit = null)
            {
                Go = go;
                Input = input;
                Name = name;
                this.InitialValue = value;
                this.Value = value;
                // When both limits are given the option is bounded on both sides, and a lower
                // limit alone sets only a minimum. An upper limit given without a lower one
                // results in an unbounded option.
                this.Option = lowerLimit != null && upperLimit != null
                    ? new OptionDouble(value, lowerLimit.Value, upperLimit.Value)
                    : lowerLimit != null
                        ? new OptionDouble(value, true, lowerLimit.Value)
                        : new OptionDouble(value);
                // The option is passed by ref so Rhino updates its CurrentValue after the Get, and
                // Read then copies that value.
                this.CmdIdx = go.AddOptionDouble(name, ref this.Option);
            }

            public void Read()
            {
                if (Input.isEnum())
                {
                    double v = this.Option.CurrentValue;
                    // On a mismatch the error is logged and Value keeps its previous value, so
                    // Changed is unaffected. The {{0}} escape leaves a literal {0} placeholder in
                    // the message, with the joined list of allowed values passed as its argument.
                    if (Input.enumItems().Any(x => equal(x.realValue(), v)))
                        this.Value = v;
                    else
                        logError($"Value for {this.Name} must be in the set: {{0}}", string.Join(",", Input.enumItems().Select(x => x.realValue())));
                }
                else
                {
                    this.Value = this.Option.CurrentValue;
                }
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Integer counterpart of CommandLineOptionReal, with the same limit handling and enum
        /// check. Enum membership is tested with exact equality against each item's intValue.
        /// </summary>
        internal class CommandLineOptionInt : IOption
        {
            public readonly GetOption Go;
            public readonly OptionInteger Option;
            public readonly string Name;
            public readonly int InitialValue;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public int Value { get; set; }
            public int CmdIdx { get; private set; }
            public bool Changed => this.InitialValue != this.Value;

            public CommandLineOptionInt(GetOption go, Input input, string name, int value, int? lowerLimit = null,
                                        int? upperLimit = null)
            {
                Go = go;
                Input = input;
                Name = name;
                this.InitialValue = value;
                this.Value = value;
                this.Option = lowerLimit != null && upperLimit != null
                    ? new OptionInteger(value, lowerLimit.Value, upperLimit.Value)
                    : lowerLimit != null
                        ? new OptionInteger(value, true, lowerLimit.Value)
                        : new OptionInteger(value);
                this.CmdIdx = go.AddOptionInteger(name, ref this.Option);
            }

            public void Read()
            {
                if (Input.isEnum())
                {
                    long v = this.Option.CurrentValue;
                    // A value not among the enum items is logged and not stored.
                    if (Input.enumItems().Any(x => x.intValue() == v))
                        this.Value = (int)v;
                    else
                        logError($"Value for {this.Name} must be in the set: {{0}}", string.Join(",", Input.enumItems().Select(x => x.intValue())));
                }
                else
                {
                    this.Value = this.Option.CurrentValue;
                }
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Wraps a Rhino toggle for a boolean input. false is shown as "No" and true as "Yes".
        /// </summary>
        internal class CommandLineOptionBool : IOption
        {
            public readonly GetOption Go;
            public readonly OptionToggle Option;
            public readonly string Name;
            public readonly bool InitialValue;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public bool Value { get; set; }
            public int CmdIdx { get; private set; }
            public bool Changed => this.InitialValue != this.Value;

            public CommandLineOptionBool(GetOption go, Input input, String name, bool value)
            {
                Go = go;
                Input = input;
                Name = name;
                this.InitialValue = value;
                this.Value = value;
                // OptionToggle takes the off label first, so the current value picks between "No"
                // and "Yes".
                this.Option = new OptionToggle(value, "No", "Yes");
                this.CmdIdx = go.AddOptionToggle(name, ref this.Option);
            }

            public void Read()
            {
                this.Value = this.Option.CurrentValue;
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Wraps a Rhino color option for an Rgba input. The value is converted through Eto to a
        /// System.Drawing color for display, and converted back with ToRgba when read.
        /// </summary>
        internal class CommandLineOptionRgba : IOption
        {
            public readonly GetOption Go;
            public readonly OptionColor Option;
            public readonly string Name;
            public readonly Rgba InitialValue;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public Rgba Value { get; set; }
            public int CmdIdx { get; private set; }
            /// <summary>
            /// Changed compares the value read back after conversion with the original Rgba.
            /// </summary>
            public bool Changed => this.InitialValue != this.Value;

            public CommandLineOptionRgba(GetOption go, Input input, String name, Rgba value)
            {
                Go = go;
                Input = input;
                Name = name;
                this.InitialValue = value;
                this.Value = value;
                this.Option = new OptionColor(value.ToEto().ToSys());
                this.CmdIdx = go.AddOptionColor(name, ref this.Option);
            }

            public void Read()
            {
                this.Value = this.Option.CurrentValue.ToRgba();
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Wraps a plain Rhino option that shows the current string and reads typed text from
        /// StringOptionValue.
        /// </summary>
        internal class CommandLineOptionString : IOption
        {
            public readonly GetOption Go;
            public readonly string Name;
            public readonly string InitialValue;

            public Input Input { get; private set; }
            public string AttrName => Types.UserStringKey(Input);

            public string Value { get; set; }
            public int CmdIdx { get; private set; }
            public bool Changed => this.InitialValue != this.Value;

            public CommandLineOptionString(GetOption go, Input input, string name, string value)
            {
                Go = go;
                Input = input;
                Name = name;
                this.InitialValue = value;
                this.Value = value;
                // AddOption registers the option with the value shown beside its name. The typed
                // text is read later from the picked option rather than from an option object.
                this.CmdIdx = go.AddOption(name, value);
            }

            public void Read()
            {
                if (Input.isEnum())
                {
                    // Enum inputs require an exact, case-sensitive match with one of the items'
                    // strValue. A null or unknown string is logged and the stored value stays as
                    // it was.
                    string v = this.Go.Option()?.StringOptionValue;
                    if (Input.enumItems().Any(x => x.strValue() == v))
                        this.Value = v;
                    else
                        logError($"Value for {this.Name} must be in the set: {{0}}", string.Join(",", Input.enumItems().Select(x => x.strValue())));
                }
                else
                {
                    string v = this.Go.Option()?.StringOptionValue;
                    // Spaces and quote characters are trimmed from both ends so quoted script
                    // input such as "abc" stores abc. A blank value is kept as it is; no value
                    // (the option picked without typing one) keeps the stored text.
                    if (!string.IsNullOrWhiteSpace(v))
                        v = v.Trim(' ', '"', '\'');
                    this.Value = v ?? this.Value;
                }
            }

            public void Apply(ArchivableDictionary d)
            {
                if (Changed)
                    UI.OnApplyChangeToModel(d, this.Input, this.Value);
            }
        }

        /// <summary>
        /// Contract between CommandSubOptions and the wrappers. CmdIdx is matched against the
        /// picked option's index, Read pulls the user's entry, and Apply writes to the dictionary
        /// only when Changed is true.
        /// </summary>
        public interface IOption
        {
            int CmdIdx { get; }
            bool Changed { get; }
            Input Input { get; }
            string AttrName { get; }

            void Read();
            void Apply(ArchivableDictionary d);
        }
    }
}
