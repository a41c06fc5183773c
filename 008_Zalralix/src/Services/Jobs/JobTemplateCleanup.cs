using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs
{
    // Nulls left in a template's lists and empty metric ids of a node are removed, and a rule
    // without a metric gets an empty one. The lists are created before they are read, which
    // keeps every level safe to work with whatever shape it arrives in.
    public static class JobTemplateCleanup
    {
        public static JobTemplate RemoveEmptyEntries(JobTemplate template)
        {
            // Lists are created before they are cleaned, so a template from any source comes back
            // with no null lists at any level.
            template.HeaderFields ??= [];
            template.HeaderFields.RemoveAll(field => field is null);
            foreach (var field in template.HeaderFields)
            {
                field.Choices ??= [];
                field.Choices.RemoveAll(choice => choice is null);
            }
            template.Rules = Rules(template.Rules);
            template.Nodes = Nodes(template.Nodes);
            return template;
        }

        private static List<JobNode> Nodes(List<JobNode>? nodes)
        {
            nodes ??= [];
            nodes.RemoveAll(node => node is null);
            foreach (var node in nodes)
            {
                node.MetricIds ??= [];
                // Empty ids go as well as nulls, unlike the other lists, where only nulls are
                // removed.
                node.MetricIds.RemoveAll(string.IsNullOrEmpty);
                node.Choices ??= [];
                node.Choices.RemoveAll(choice => choice is null);
                node.Rules = Rules(node.Rules);
                // Recurses into children, so nesting depth is limited only by the stack.
                node.Children = Nodes(node.Children);
            }
            return nodes;
        }

        private static List<AcceptanceRule> Rules(List<AcceptanceRule>? rules)
        {
            rules ??= [];
            rules.RemoveAll(rule => rule is null);
            // A null metric becomes an empty metric that matches nothing.
            foreach (var rule in rules)
                rule.MetricId ??= "";
            return rules;
        }
    }
}
