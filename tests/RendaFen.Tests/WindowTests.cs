using System.Reflection;
using RenviRex;
using RenviRex.Companion;

namespace RendaFen.Tests;

[Collection("Desktop")]
public class WindowTests
{
    static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    static void Press(Control control, Keys key) => Call(control, "OnKeyDown", new KeyEventArgs(key));

    static MouseEventArgs At(int x) => new(MouseButtons.Left, 1, x, 12, 0);

    [Fact]
    public void Companion_window_has_its_named_controls_and_swallows_typed_letters()
    {
        // Built as the private tuner builds it, but never shown: showing starts the relay servers.
        var form = new CompanionForm();
        try
        {
            Assert.IsType<ModernButton>(Assert.Single(form.Controls.Find("pauseRelay", true)));
            Assert.IsType<ModernButton>(Assert.Single(form.Controls.Find("checkUpdates", true)));
            var grid = Assert.IsType<TableLayoutPanel>(Assert.Single(form.Controls.Find("relayBindings", true)));
            // Detached, Visible reports the grid's own flag rather than that of the hidden window.
            grid.Parent.Controls.Remove(grid);
            Assert.False(grid.Visible);
            grid.Dispose();

            bool ProcessCmdKey(Keys keys) => (bool)Call(form, "ProcessCmdKey", Message.Create(IntPtr.Zero, 0x100, IntPtr.Zero, IntPtr.Zero), keys);
            Assert.True(ProcessCmdKey(Keys.A));
            Assert.True(ProcessCmdKey(Keys.Z));
            Assert.True(ProcessCmdKey(Keys.Shift | Keys.Q));
            // Shortcuts and other keys go to the base handling, which has nothing bound to them.
            Assert.False(ProcessCmdKey(Keys.Control | Keys.A));
            Assert.False(ProcessCmdKey(Keys.Alt | Keys.A));
            Assert.False(ProcessCmdKey(Keys.F5));
            Assert.False(ProcessCmdKey(Keys.D1));

            var press = new KeyPressEventArgs('a');
            Call(form, "OnKeyPress", press);
            Assert.True(press.Handled);
        }
        finally { form.Dispose(); }
    }

    [Fact]
    public void BubbleNumber_commits_typed_text_on_enter_or_leave_within_its_range()
    {
        using var form = new Form();
        var bubble = new BubbleNumber { Minimum = 0, Maximum = 10, Increment = 1, Value = 3 };
        form.Controls.Add(bubble);
        _ = form.Handle;
        _ = bubble.Handle;
        // The built-in edit box derives from TextBox; the bubble's own editor is a plain TextBox.
        var editor = bubble.Controls.OfType<TextBox>().Single(box => box.GetType() == typeof(TextBox));

        editor.Text = "7";
        Assert.Equal(3, bubble.Value);
        Press(editor, Keys.Enter);
        Assert.Equal(7, bubble.Value);

        editor.Text = "25";
        Call(editor, "OnLeave", EventArgs.Empty);
        Assert.Equal(10, bubble.Value);
        Assert.Equal("10", editor.Text);

        editor.Text = "-4";
        Press(editor, Keys.Enter);
        Assert.Equal(0, bubble.Value);

        bubble.Value = 2;
        editor.Text = "abc";
        Press(editor, Keys.Enter);
        Assert.Equal(2, bubble.Value);
        Assert.Equal("2", editor.Text);

        // A step starts from the typed number, not from the last committed value.
        editor.Text = "5";
        bubble.UpButton();
        Assert.Equal(6, bubble.Value);
        Assert.Equal("6", editor.Text);
    }

    [Fact]
    public void PercentSlider_follows_the_mouse_only_while_the_button_is_held()
    {
        using var form = new Form();
        var slider = new PercentSlider { Maximum = 100, Width = 216 };
        form.Controls.Add(slider);
        _ = form.Handle;
        _ = slider.Handle;

        Call(slider, "OnMouseDown", At(108));
        Assert.Equal(50, slider.Value);
        Call(slider, "OnMouseMove", At(0));
        Assert.Equal(0, slider.Value);
        Call(slider, "OnMouseMove", At(300));
        Assert.Equal(100, slider.Value);
        Call(slider, "OnMouseUp", At(300));
        Call(slider, "OnMouseMove", At(108));
        Assert.Equal(100, slider.Value);
    }

    [Fact]
    public void PercentSlider_keys_and_setter_stay_in_range_and_report_only_real_changes()
    {
        var slider = new PercentSlider { Maximum = 100 };
        int changes = 0;
        slider.ValueChanged += (_, _) => changes++;

        slider.Value = 150;
        Assert.Equal(100, slider.Value);
        slider.Value = -5;
        Assert.Equal(0, slider.Value);
        slider.Value = 30;
        slider.Value = 30;
        Assert.Equal(3, changes);

        // These keys must reach OnKeyDown instead of moving focus.
        foreach (var key in new[] { Keys.Left, Keys.Right, Keys.Home, Keys.End })
            Assert.True((bool)Call(slider, "IsInputKey", key));

        Press(slider, Keys.Left);
        Assert.Equal(29, slider.Value);
        Press(slider, Keys.Right);
        Assert.Equal(30, slider.Value);
        Press(slider, Keys.Home);
        Press(slider, Keys.Left);
        Assert.Equal(0, slider.Value);
        Press(slider, Keys.End);
        Press(slider, Keys.Right);
        Assert.Equal(100, slider.Value);
        // Left, Right, Home and End changed the value; the two presses at the ends did not.
        Assert.Equal(7, changes);
    }
}
