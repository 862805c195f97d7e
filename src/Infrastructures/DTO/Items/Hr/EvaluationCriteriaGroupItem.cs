/*
 * Groups evaluation criteria under a named, ordered group; Criteria starts as an empty list, and
 * CreatedTime is carried as a preformatted string.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class EvaluationCriteriaGroupItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public string CreatedTime { get; set; } = string.Empty;
        public List<EvaluationCriteriaItem> Criteria { get; set; } = new();
    }
}
