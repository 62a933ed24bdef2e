/*
 * Turns the focused control into a key of its type and texts, plus its index among earlier
 * focusable controls with the same key, and copies a TextBox's caret and selection. Take must read
 * the old page before it is replaced, and Restore then walks the new page in the same depth-first
 * order to find the control at that index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvaVex;

/// <summary>
/// Where the user's focus and text caret are, for the page they're looking at. Typing
/// re-renders the page once a second; when the freshly built page still holds the same
/// controls we put it back on that control, same caret and selection, and otherwise leave
/// it where the framework left it. The control is re-derived by kind and name rather than
/// held by reference because it is a different object after a rebuild.
/// </summary>
public sealed class FocusMark
{
    string key;
    /// <summary>
    /// nth counts earlier same-keyed focusable controls, so three identical buttons get 0, 1 and 2.
    /// </summary>
    int nth, caret, selStart, selLength;

    /// <summary>null when nothing on the page holds focus.</summary>
    public static FocusMark Take(Panel page, Window w)
    {
        // With a window, its own focus scope is read, which still answers while the window is
        // inactive.
        var focus = (w != null ? FocusManager.GetFocusedElement(w) : Keyboard.FocusedElement) as DependencyObject;
        if (!(focus is Visual v) || !page.IsAncestorOf(v)) return null;

        var m = new FocusMark { key = Key(focus) };
        foreach (var d in Focusable(page))
        {
            if (ReferenceEquals(d, focus)) break;
            if (Key(d) == m.key) m.nth++;
        }
        if (focus is TextBox t) { m.caret = t.CaretIndex; m.selStart = t.SelectionStart; m.selLength = t.SelectionLength; }
        return m;
    }

    public void Restore(Panel page, Window w)
    {
        // Focus and the caret survive a rebuild that still contains the same control, and
        // re-doing it every second would jump the scroll position to it.
        var current = (w != null ? FocusManager.GetFocusedElement(w) : Keyboard.FocusedElement) as DependencyObject;
        if (current is Visual v && page.IsAncestorOf(v) && Key(current) == key) return;

        int seen = 0;
        foreach (var d in Focusable(page))
        {
            if (Key(d) != key) continue;
            // Skips the first nth matches, so nth 1 takes the second; if the new page has fewer
            // matches, nothing is focused.
            if (seen++ != nth) continue;
            var el = (UIElement)d;
            // A hidden or disabled match ends the search instead of trying a later one.
            if (!el.IsVisible || !el.IsEnabled || !el.IsHitTestVisible) break;
            // Just put focus back. Without this, WPF also scrolls as part of focussing.
            RequestBringIntoViewEventHandler suppress = (_, e) => e.Handled = true;
            var under = d as FrameworkElement;
            // The handler sits on the element itself, so the request is marked handled before it
            // bubbles to an enclosing ScrollViewer.
            if (under != null) under.RequestBringIntoView += suppress;
            try
            {
                if (w == null || w.IsActive) Keyboard.Focus(el);
                else FocusManager.SetFocusedElement(w, el);
            }
            finally { if (under != null) under.RequestBringIntoView -= suppress; }
            // With selStart 3 and selLength 2, a four-character text fails 4 >= 5 and keeps its
            // selection.
            if (d is TextBox t && t.Text.Length >= selStart + selLength)
            {
                t.Select(selStart, selLength);
                // Setting the caret would collapse a selection, so it is only set when there is
                // none.
                if (selLength == 0) t.CaretIndex = Math.Min(caret, t.Text.Length);
            }
            break;
        }
    }

    /// <summary>What a rebuilt control is called in the tree that built it: the class name,
    /// plus the texts it shows ("Kill 6462" makes two of a bare "Button"). A TextBox is
    /// told apart by class alone.</summary>
    static string Key(DependencyObject d)
    {
        // Only the class name is used, so typing that changes the text keeps the same key.
        if (d is TextBox) return "TextBox";
        var words = new List<string>();
        Texts(d, words);
        return d.GetType().Name + "|" + string.Join("·", words);
    }

    static void Texts(DependencyObject d, List<string> into)
    {
        if (d is TextBlock tb && tb.Text.Length > 0) into.Add(tb.Text);
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            Texts(VisualTreeHelper.GetChild(d, i), into);
    }

    static IEnumerable<DependencyObject> Focusable(DependencyObject root)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var d = VisualTreeHelper.GetChild(root, i);
            // Focusable controls are still searched into, so nested ones follow their container.
            if (d is UIElement e && e.Focusable) yield return d;
            foreach (var x in Focusable(d)) yield return x;
        }
    }
}
