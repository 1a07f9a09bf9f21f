/*
 * Deployment target choice: every cluster, only the selected ones, or every cluster except the
 * selected.
 */
using System.Text.Json.Serialization;
using BrameRix.Models.QueryBuilder;

namespace BrameRix.Models
{
    public enum WhereToDeploy
    {
        AllClusters,
        SelectedClusters,
        AllButSelectedClusters
    }
}
