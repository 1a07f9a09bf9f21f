/*
 * Counts reported after a rule file import: lines read, commented or empty lines, rules parsed or
 * failing to parse, and rules added, skipped or duplicated within the file.
 */
using BrameRix.Models;

namespace BrameRix.Dtos.IDSRuleDtos
{
    public class ImportRulesFromFileOutputDto
    {
        public long TotalNumberOfLines { get; set; }
        public long CommentedOrEmptyLines { get; set; }
        public long SuccessfullyParsedRules { get; set; }
        public long RulesFailedParsing { get; set; }
        public long RulesAdded { get; set; }
        public long RulesSkipped { get; set; }
        public long DuplicatedRulesInFile { get; set; }
    }

}
