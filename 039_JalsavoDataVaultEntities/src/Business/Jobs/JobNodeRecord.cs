namespace Jalsavo.DataVault.Entities.Business.Jobs;

/// <summary>
/// Record equality compares the List and Dictionary members by reference, so two nodes with equal
/// contents but separate list instances are not equal. A "with" copy shares those same collections,
/// so mutating one changes both.
/// </summary>
public record JobNode
{
    //mandatory properties
    //matches the ExecutionStep id for this node; must be unique within a job definition
    public required string NodeId { get; set; }
    /// <summary>
    /// Left unset, this is the zero value of JobNodeKind.
    /// </summary>
    public JobNodeKind Kind { get; set; }
    //section title or wizard step label; empty for image_capture/reading/check/ask
    public string Name { get; set; } = "";

    //part under test (section nodes)
    public string? PartId { get; set; }
    public string? PartPointId { get; set; }
    //device schema this section drives (section nodes; Assessment MetricUnit.DeviceSchemaId)
    public string? DeviceSchemaId { get; set; }
    //device class context for point resolution (section nodes; SDK pointHierarchy)
    public string? DeviceClass { get; set; }
    //metric codes this section assesses (section nodes)
    public List<string> MetricIds { get; set; } = [];
    //shared template id for instanced repeated sections; editor sets the same
    //value on every instance of one template
    public string? ReferenceId { get; set; }
    //how many times this node runs (sections typically; other kinds may use it too)
    public int RepeatCount { get; set; } = 1;

    //repeatable companies: how many items the assessor enters (min/max), the
    //count used when that many also become assessment targets to measure
    public int MinCount { get; set; } = 1;

    /// <summary>
    /// Nothing here enforces MaxCount &gt;= MinCount or that MinCount is positive.
    /// </summary>
    public int? MaxCount { get; set; }

    //image nodes (image_capture, reading, check)
    public string? RecipeId { get; set; }
    /// <summary>
    /// Left unset, this is the zero value of JobImageSource.
    /// </summary>
    public JobImageSource ImageSource { get; set; }

    //reading nodes
    public string? AiModelId { get; set; }
    public string? Instructions { get; set; }
    //reference image file for nodes sourced from images; generate handler
    //persists it and writes back the file id, editor round trip persists the rest
    public string? ImageFileId { get; set; }

    //check nodes
    public JobCheckKind Check { get; set; }
    /// <summary>
    /// Nothing here checks ExpectedValue against these choices.
    /// </summary>
    public List<string> Choices { get; set; } = [];
    public string? ExpectedValue { get; set; }
    public bool PhotoRequired { get; set; }

    //ask nodes
    public bool Optional { get; set; }

    //nodes with refined flows: downstream acceptance for image, reading, and
    //check nodes; empty everywhere else (section acceptance is the NSV tree leaf)
    public List<AcceptanceRule> Rules { get; set; } = [];

    //section nodes only; empty for the other node kinds
    public List<JobNode> Children { get; set; } = [];

    //cross-tool round trip bag: the segment compiler stores NSV fact keys here
    //(Key, Name, SchemaCode, Unit) so authored tooling work survives the read
    //side. Specific mapped keys win over raw metric_ids.
    public Dictionary<string, string> Metadata { get; set; } = [];
}

/// <summary>
/// Choices is compared by reference under record equality, like JobNode's collections.
/// </summary>
public record JobFieldDefinition
{
    //mandatory properties
    //id of the open-schema Fact this field's answer is stored as on the Assessment
    public required string FieldId { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// Left unset, this is the zero value of JobFieldKind.
    /// </summary>
    public JobFieldKind Kind { get; set; }
    public bool Required { get; set; }
    //allowed values for choice fields
    public List<string> Choices { get; set; } = [];
    /// <summary>
    /// Stored as text and not checked against Choices or Kind here.
    /// </summary>
    public string? DefaultValue { get; set; }
}
