/* 
 * 
 *  Tool used to standardize Process Reporting
 *  
 *  State of process indicates pass / fail of nominated item.
 * 
 */
namespace UniversalFormatting
{
    public interface IRecord
    {
        string  ItemName    { get; set; }
        /// <summary>
        /// True when the named item passed, false when it failed.
        /// </summary>
        bool    ItemPassed  { get; set; }

        /// <summary>
        /// Returns the record as text, and each implementation chooses the layout.
        /// </summary>
        string FormattedOutput();
    }
}
