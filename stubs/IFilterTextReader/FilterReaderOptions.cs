// Part of the replacement of IFilterTextReader, which no registry here serves: the options of the
// filter reader that ZUGFeRDComposer sets.
namespace IFilterTextReader
{
    public class FilterReaderOptions
    {
        /// <summary>
        /// Turns non-printable characters into spaces and collapses repeated spaces.
        /// </summary>
        public bool DoCleanUpCharacters { get; set; }

        /// <summary>
        /// Put between words where the document breaks them (tab, line break).
        /// </summary>
        public string WordBreakSeparator { get; set; } = " ";
    }
}
