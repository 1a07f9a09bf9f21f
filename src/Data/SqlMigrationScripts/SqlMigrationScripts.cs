/*
 * The SQL that DatabaseUtils runs for each version hop, before that hop's code step. DatabaseUtils
 * strips DELIMITER lines and sends the text as one command, and it stops on a blank script, so a
 * hop with no schema change holds a statement that changes nothing.
 */
namespace BrameRix.Data.SqlMigrationScripts
{
    public static class SqlMigrationScripts
    {
        public const string v2_3_0_to_2_4_0 = "SELECT 1;";

        public const string v2_4_0_to_2_5_0 = "SELECT 1;";

        public const string v2_5_0_to_2_6_0 = "SELECT 1;";

        public const string v2_6_0_to_2_7_0 = "SELECT 1;";

        // The 2.7.0 to 3.1.0 steps run their schema changes from the embedded
        // Migration_From_*.sql resources themselves.
        public const string v2_7_0_to_2_8_0 = "SELECT 1;";

        public const string v2_8_0_to_2_9_0 = "SELECT 1;";

        public const string v2_9_0_to_3_0_0 = "SELECT 1;";

        public const string v3_0_0_to_3_1_0 = "SELECT 1;";

        // The 3.2.0 step converts data only; the columns it dates are added by the 3.1.0 step's
        // script, whose code step dates them first.
        public const string v3_1_0_to_3_2_0 = "SELECT 1;";
    }
}
