/*
 * Displays a string and highlights every occurrence of the shared search text held by
 * TextSearchHelper. Each instance registers with the helper while loaded and unregisters when
 * unloaded. Any change to one of its dependency properties calls InvalidateVisual. OnRender then
 * rebuilds the Inlines of the template's PART_TEXT TextBlock, alternating plain runs in the
 * control's own brushes with bold runs in the highlight brushes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelnoFen.ModsLocalizationUtility.ViewModels;

namespace BelnoFen.ModsLocalizationUtility.Controls
{
    public class SearchableTextControl : Control
    {
        public static readonly DependencyProperty HighlightBackgroundProperty =
            DependencyProperty.Register(
                "HighlightBackground",
                typeof(Brush),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(Brushes.Yellow, UpdateControlCallBack));

        public static readonly DependencyProperty HighlightForegroundProperty =
            DependencyProperty.Register(
                "HighlightForeground",
                typeof(Brush),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(Brushes.Black, UpdateControlCallBack));

        public static readonly DependencyProperty IsHighlightProperty =
            DependencyProperty.Register(
                "IsHighlight",
                typeof(bool),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(false, UpdateControlCallBack));

        public static readonly DependencyProperty IsMatchCaseProperty =
            DependencyProperty.Register(
                "IsMatchCase",
                typeof(bool),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(false, UpdateControlCallBack));

        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(
                "SearchText",
                typeof(string),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(string.Empty, UpdateControlCallBack));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(string),
                typeof(SearchableTextControl),
                new UIPropertyMetadata(string.Empty, UpdateControlCallBack));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static SearchableTextControl()
        {
            // The default style is looked up by this type, and that style's template must supply
            // the TextBlock named PART_TEXT that OnRender uses.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SearchableTextControl),
                new FrameworkPropertyMetadata(typeof(SearchableTextControl)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SearchableTextControl()
        {
            // The helper holds the control only between Loaded and Unloaded, so registration
            // follows the control's time in the visual tree.
            this.Loaded   += this.SearchableTextControl_Loaded;
            this.Unloaded += this.SearchableTextControl_Unloaded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchableTextControl_Unloaded(object sender, RoutedEventArgs e)
        {
            TextSearchHelper.Unregister(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SearchableTextControl_Loaded(object sender, RoutedEventArgs e)
        {
            TextSearchHelper.Register(this);
        }

        public Brush HighlightBackground
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (Brush)this.GetValue(HighlightBackgroundProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(HighlightBackgroundProperty, value); }
        }

        public Brush HighlightForeground
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (Brush)this.GetValue(HighlightForegroundProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(HighlightForegroundProperty, value); }
        }

        public bool IsMatchCase
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (bool)this.GetValue(IsMatchCaseProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(IsMatchCaseProperty, value); }
        }

        public string Text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)this.GetValue(TextProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(TextProperty, value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnRender(DrawingContext drawingContext)
        {
            // The as-cast gives null if the template lacks PART_TEXT, and the next use would then
            // throw.
            var part = this.Template.FindName("PART_TEXT", this) as TextBlock;
            // Without text, or while the helper turns search off, the whole string goes in as
            // plain Text, which also replaces runs built by an earlier render.
            if (string.IsNullOrEmpty(this.Text)
                || TextSearchHelper.IsSearchDisabled)
            {
                part.Text = this.Text;
                base.OnRender(drawingContext);
                return;
            }

            part.Inlines.Clear();

            // For a case-insensitive search both sides are upper-cased. Indices found in the
            // upper-cased copy are then used to cut the original string, so the casing shown stays
            // as typed.
            var searchedString =
                    this.IsMatchCase ? TextSearchHelper.CurrentTextToSearch : TextSearchHelper.CurrentTextToSearch.ToUpper();
            var text = this.IsMatchCase ? this.Text : this.Text.ToUpper();
            var restOfText = this.Text;
            Run run;
            // Both copies are cut past each match in step, so they stay aligned. Example: Text
            // "Hello hello", search "ll", no match case gives runs "He", bold "ll", "o he", bold
            // "ll", then "o" after the loop. An empty search text skips the loop.
            while (!string.IsNullOrEmpty(searchedString) && text.IndexOf(searchedString) >= 0)
            {
                var searchIndex = text.IndexOf(searchedString);

                run = GenerateRun(restOfText.Substring(0, searchIndex), false);
                if (null != run)
                {
                    part.Inlines.Add(run);
                }

                run = GenerateRun(restOfText.Substring(searchIndex, searchedString.Length), true);
                if (null != run)
                {
                    part.Inlines.Add(run);
                }

                text       = text.Substring(searchIndex + searchedString.Length);
                restOfText = restOfText.Substring(searchIndex + searchedString.Length);
            }

            // Whatever follows the last match, or the whole text when nothing matched, becomes the
            // final plain run.
            run = GenerateRun(restOfText, false);
            if (null != run)
            {
                part.Inlines.Add(run);
            }

            base.OnRender(drawingContext);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateControlCallBack(
            DependencyObject               d,
            DependencyPropertyChangedEventArgs e)
        {
            // Every registered property uses this callback. It only requests a new render, and
            // OnRender then reads all current values together.
            var control = d as SearchableTextControl;
            control.InvalidateVisual();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Run GenerateRun(string searchedString, bool isHighlight)
        {
            if (!string.IsNullOrEmpty(searchedString))
            {
                return new Run(searchedString)
                           {
                                   Background = isHighlight ? this.HighlightBackground : this.Background,
                                   Foreground = isHighlight ? this.HighlightForeground : this.Foreground,
                                   FontWeight = isHighlight ? FontWeights.Bold : FontWeights.Normal
                           };
            }

            return null;
        }
    }
}
