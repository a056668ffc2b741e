/*
 * Checks that a button sink returns true for every bool it gets, a repeated value included, and
 * raises ValueChanged each time. It returns false for a double or a string and raises nothing for
 * them, as the final list of three values shows.
 */
using System.Collections.Generic;
using TextbookGUI.InputAssigment;
using Xunit;

namespace TextbookGUI.Tests
{
    public class InputSinkTests
    {
        [Fact]
        public void ButtonSinkPassesOnEveryBoolAndRefusesOtherValues()
        {
            var button = new OutputAssignmentNodeButton("Textbook_GO", "GO");
            var received = new List<bool>();
            button.ValueChanged += (sender, value) => received.Add(value);

            Assert.True(button.UpdateValue(true));
            // A second true in a row still returns true and reaches the handler, so the sink does
            // not drop repeated values.
            Assert.True(button.UpdateValue(true));
            Assert.True(button.UpdateValue(false));
            Assert.False(button.UpdateValue(1.0));
            Assert.False(button.UpdateValue("true"));

            Assert.Equal(new[] { true, true, false }, received);
        }
    }
}
