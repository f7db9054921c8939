using GardeNo.UI.Dialogs.MessageBox;
using Xunit;

namespace GardeNo.Tests.UI
{
    /// <summary>
    /// The answers of MessageBoxHelper are tested by callers under other names: an action button answers Ok,
    /// the two actions of Show2ActionCancelMessage answer Yes and No. The default buttons are separate flags.
    /// </summary>
    public class MessageBoxButtonTests
    {
        [Fact]
        public void NamesCallersTestMeanTheHelpersAnswers()
        {
            Assert.Equal(MessageBoxButton.Ok, MessageBoxButton.ACTION);
            Assert.Equal(MessageBoxButton.Ok, MessageBoxButton.BUTTON4);
            Assert.Equal(MessageBoxButton.Yes, MessageBoxButton.Action);
            Assert.Equal(MessageBoxButton.Yes, MessageBoxButton.BUTTON2);
            Assert.Equal(MessageBoxButton.No, MessageBoxButton.BUTTON3);
            Assert.Equal(MessageBoxButton.Cancel, MessageBoxButton.CANCEL);
            // ServiceStartup offers Abort through AddDefaultMessageButtons, which only knows the default flags.
            Assert.Equal(MessageBoxButton.Cancel, MessageBoxButton.Abort);
        }

        [Fact]
        public void DefaultButtonsAreSeparateFlags()
        {
            var all = new[] { MessageBoxButton.Ok, MessageBoxButton.Yes, MessageBoxButton.No, MessageBoxButton.Cancel, MessageBoxButton.Close };
            var combined = (MessageBoxButton)0;
            foreach (var button in all)
            {
                Assert.Equal(0, (int)(combined & button));
                combined |= button;
            }
            var yesNo = MessageBoxButton.Yes | MessageBoxButton.No;
            Assert.NotEqual(MessageBoxButton.Ok, yesNo & MessageBoxButton.Ok);
            Assert.NotEqual(MessageBoxButton.Cancel, yesNo & MessageBoxButton.Cancel);
        }

        [Fact]
        public void DistinctAnswersStayDistinct()
        {
            Assert.NotEqual(MessageBoxButton.Delete, MessageBoxButton.DeleteFile);
            Assert.NotEqual(MessageBoxButton.Repair, MessageBoxButton.Reinstall);
            Assert.NotEqual(MessageBoxButton.BUTTON1, MessageBoxButton.BUTTON2);
            Assert.NotEqual(MessageBoxButton.Timer, MessageBoxButton.Close);
        }
    }
}
