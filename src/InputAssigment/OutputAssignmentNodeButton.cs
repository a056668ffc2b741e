/*
 * A boolean input sink whose id gets an "Output/" prefix and whose category is a localized
 * "Textbook" category. UpdateValue stores only bool values and raises ValueChanged with them. Any
 * other value is rejected by returning false, with no event and no change of state.
 */
using LumosLIB.Tools.I18n;
using org.dmxc.lumos.Kernel.Input.v2;
using System;
using ParameterCategory = LumosProtobuf.ParameterCategory;
namespace TextbookGUI.InputAssigment
{
   
    internal class OutputAssignmentNodeButton : AbstractInputSink
    {
        public override LumosProtobuf.Input.EWellKnownInputType AutoGraphIOType => LumosProtobuf.Input.EWellKnownInputType.EIT_ENABLED;

        public override object Min => false;

        public override object Max => true;
        public event EventHandler<bool> ValueChanged;

        /// <summary>
        /// The id passed in is never used bare; the sink is always registered as "Output/" + id,
        /// for example "Output/7" for id "7".
        /// </summary>
        public OutputAssignmentNodeButton(string id, string name) : base($"Output/{id}", name, CreateCategory())
        {
        }
        private static ParameterCategory CreateCategory()
        {
            return new ParameterCategory
            {
                Id = "Textbook",
                Name = "Textbook".T()
            };
        }
        private bool _currentValue;


        public override bool UpdateValue(object newValue)
        {
            if (newValue is bool boolValue)
            {
                // The field is stored before the event fires, so handlers run after the new state
                // is already recorded.
                _currentValue = boolValue;
                ValueChanged?.Invoke(this, boolValue);
                return true;
            }

            return false;
        }


    }

}
