/*
 * Declares a three-value enum whose underlying values count up from zero.
 */
namespace TextbookGUI.Models
{
    public enum Lineoption
    {
      
        Go_GoTo,
        Stop,
        GoNext,
    }
}
