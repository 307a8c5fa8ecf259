/*
 * Checks that ShowMessage fills its format strings from the trailing arguments, shows the message
 * box and returns the button pressed. ShowMessage only returns once a button is pressed, so a
 * timer polls the open forms, reads the box's caption, labels and buttons, and clicks No.
 */
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using TELVEVIO.SWS.CommonDialog;
using Xunit;

namespace TELVEVIO.SWS.Device.DataManager.Tests
{
    public class ShowMessageTests : TestBase
    {
        [Fact]
        public void ShowMessageShowsTheFormattedTextsAndReturnsTheButtonPressed()
        {
            var data = NewData();
            string[] texts = null;
            string[] buttons = null;
            // The timer must start before ShowMessage, since the test thread waits inside that
            // call.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var box = Application.OpenForms.OfType<SWSMessageBox>().FirstOrDefault();
                if (box == null)
                {
                    // The box is not open yet, so wait for the next tick 100 ms later.
                    return;
                }

                // Stop first so later ticks never click a second time.
                timer.Stop();
                var controls = box.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).ToList();
                texts = new[] { box.Text }.Concat(controls.OfType<Label>().Select(l => l.Text)).ToArray();
                var buttonList = controls.SelectMany(c => c.Controls.OfType<Button>()).ToList();
                buttons = buttonList.Select(b => b.Text).ToArray();
                buttonList.Single(b => b.Text == "No").PerformClick();
            };
            timer.Start();

            // The expected texts show the five arguments used in order: "GL-500" fills "Delete
            // {0}?", and the other four fill {0} to {3} of the message, the empty one adding
            // nothing before the period.
            var result = data.ShowMessage("Delete {0}?", "Relays", "Relay {0} in slot {1} has {2} devices{3}.", MessageBoxButton.YesNo, MessageBoxImage.Question, "GL-500", "GL-500", "1", "2", "");

            Assert.Equal(DialogResult.No, result);
            Assert.Equal(new[] { "Relays", "Delete GL-500?", "Relay GL-500 in slot 1 has 2 devices." }, texts);
            Assert.Equal(new[] { "Yes", "No" }, buttons);
        }
    }
}
