/*
 * Defines five ready-made job templates for hull roughness, ISO 19840 film thickness, gloss,
 * cross-cut adhesion and instrument repeatability, to use as starting points for new templates.
 * All pairs each one with a fixed key, localized title and description, and an icon name. Each
 * template itself is built by a private factory that is handed over as a lambda. Every factory
 * takes its node and rule identifiers from Id(). The only state shared between them is the
 * IStringLocalizer passed in, which supplies every user-facing text while keys, field ids and
 * metric ids stay literal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Localization;
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services.Jobs;

/// <summary>
/// Sample job templates (hull roughness, ISO 19840, gloss, cross-cut, repeatability) that
/// can be used as the starting point for a new template.
/// </summary>
public static class JobTemplateSamples
{
    /// <summary>
    /// Builds a new array on every call, so callers get five fresh sample entries. Each entry's
    /// first argument is a fixed key such as "iso-19840", and its display strings come from the
    /// localizer. The template is passed as a lambda, so it is only built when that lambda is
    /// invoked. Each invocation runs Id() again, so two templates made from the same sample never
    /// share node or rule identifiers.
    /// </summary>
    public static IReadOnlyList<JobTemplateSample> All(IStringLocalizer localizer) =>
        new[]
        {
            new JobTemplateSample(
                "hull-roughness",
                localizer["Hull roughness survey"],
                localizer["Readings over the hull sections of a vessel; the average hull roughness (AHR) is reported per section and for the whole hull."],
                "ship",
                () => HullRoughness(localizer)),
            new JobTemplateSample(
                "iso-19840",
                localizer["Dry film thickness (ISO 19840, 80/20)"],
                localizer["Mean ≥ NDFT, no reading below 80 % of NDFT, at most 20 % of readings below NDFT, maximum 3 × NDFT."],
                "layers",
                () => Iso19840(localizer)),
            new JobTemplateSample(
                "gloss-incoming",
                localizer["Incoming inspection – gloss"],
                localizer["Five gloss readings per panel, every reading within tolerance and a small spread."],
                "sun",
                () => GlossIncoming(localizer)),
            new JobTemplateSample(
                "cross-cut",
                localizer["Cross-cut adhesion (ISO 2409)"],
                localizer["Cut the lattice, photograph it for the image analysis and classify it; classes 0 and 1 pass."],
                "grid-3x3",
                () => CrossCut(localizer)),
            new JobTemplateSample(
                "repeatability",
                localizer["Instrument repeatability check"],
                localizer["Ten readings on the same spot of a reference tile; spread and range must stay within limits."],
                "repeat",
                () => Repeatability(localizer)),
        };

    /// <summary>
    /// Formats a new Guid as 32 hex digits without hyphens and keeps the first 12 characters. Every
    /// node and rule in these samples calls it once, so identifiers differ between nodes and
    /// between repeated builds.
    /// </summary>
    private static string Id() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Builds a survey with four hull sections that share one shape. It checks Rt50 means at two
    /// levels: per section and over the whole template.
    /// </summary>
    private static JobTemplate HullRoughness(IStringLocalizer localizer)
    {
        // This local helper is called once per section. It returns a new JobNode with its own
        // NodeId and RuleId. Changing MinCount, the instructions or the rule here changes all four
        // sections at once.
        JobNode Section(string name) => new()
        {
            NodeId = Id(),
            Kind = JobNodeKind.Position,
            Name = name,
            MetricIds = ["Rt50"],
            MinCount = 10,
            Instructions = localizer["Spread the readings evenly over the section; avoid welds and damaged areas."],
            Rules =
            [
                new AcceptanceRule
                {
                    // The rule sets no Lower or Upper, so it carries only the metric and the Mean
                    // statistic and no numeric limit.
                    RuleId = Id(),
                    Name = localizer["Section AHR"],
                    MetricId = "Rt50",
                    Statistic = RuleStatistic.Mean
                }
            ]
        };

        // The gauge check comes first in Nodes, before the four Section calls. The Location choice
        // defaults to the same localized "Dry dock" string used in Choices, so the default stays
        // one of the listed options in every language.
        return new JobTemplate
        {
            Name = localizer["Hull roughness survey"],
            Description = localizer["Average hull roughness (AHR, mean Rt(50) in µm) per section and over the hull."],
            HeaderFields =
            [
                new() { FieldId = "vessel", Label = localizer["Vessel"], Required = true },
                new() { FieldId = "imo", Label = localizer["IMO number"] },
                new()
                {
                    FieldId = "dock",
                    Label = localizer["Location"],
                    Kind = JobFieldKind.Choice,
                    Choices = [localizer["Dry dock"], localizer["Afloat"]],
                    DefaultValue = localizer["Dry dock"]
                },
                new() { FieldId = "date", Label = localizer["Survey date"], Kind = JobFieldKind.Date },
            ],
            // Whole-hull AHR = mean of all roughness readings across sections.
            Rules =
            [
                new AcceptanceRule
                {
                    // Same metric and statistic as the per-section rule, but it sits in the
                    // template's Rules rather than a node's Rules, and likewise has no limits.
                    RuleId = Id(),
                    Name = localizer["Average hull roughness (AHR)"],
                    MetricId = "Rt50",
                    Statistic = RuleStatistic.Mean
                }
            ],
            Nodes =
            [
                new JobNode
                {
                    // This Instruction node has no metrics. It is only confirmed by the operator
                    // via JobCheckKind.Confirm.
                    NodeId = Id(),
                    Kind = JobNodeKind.Instruction,
                    Name = localizer["Check the gauge"],
                    Instructions = localizer["Verify the gauge on its reference plate before the survey."],
                    Check = JobCheckKind.Confirm
                },
                Section(localizer["Flat bottom"]),
                Section(localizer["Vertical side – port"]),
                Section(localizer["Vertical side – starboard"]),
                Section(localizer["Boot top"]),
            ]
        };
    }

    /// <summary>
    /// The limits in this template are factors tied to the "ndft" header field, not fixed
    /// micrometre values. That field is a required Number with default "250", stored as a string.
    /// </summary>
    private static JobTemplate Iso19840(IStringLocalizer localizer) => new()
    {
        Name = localizer["Dry film thickness (ISO 19840, 80/20)"],
        Description = localizer["Acceptance per ISO 19840 relative to the nominal dry film thickness entered at job start."],
        HeaderFields =
        [
            new() { FieldId = "structure", Label = localizer["Structure"], Required = true },
            new() { FieldId = "area", Label = localizer["Inspection area"] },
            new()
            {
                FieldId = "ndft",
                Label = localizer["NDFT (µm)"],
                Kind = JobFieldKind.Number,
                Required = true,
                DefaultValue = "250"
            },
            new() { FieldId = "batch", Label = localizer["Paint batch"] },
        ],
        Nodes =
        [
            new JobNode
            {
                // The first node is a plain confirmation. The second is a Text check whose
                // ExpectedValue "yes" is a literal and not localized, unlike the question shown as
                // its Name.
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Gauge verified on the zero plate"],
                Check = JobCheckKind.Confirm
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Surface clean and dry?"],
                Check = JobCheckKind.Text,
                ExpectedValue = "yes"
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Position,
                Name = localizer["Inspection area"],
                MetricIds = ["DFT"],
                MinCount = 5,
                Instructions = localizer["Take the readings spread over the inspection area."],
                Rules =
                [
                    new AcceptanceRule
                    {
                        // All four rules set ScaleFieldId = "ndft", and their factors match the
                        // sample description. For the default NDFT of 250 the factors give a mean
                        // of at least 250 µm (1.0), no reading below 200 µm (0.8), and no reading
                        // above 750 µm (3.0). The mean rule and the share rule set MinReadings =
                        // 5, the same as the node's MinCount. The Min and Max rules set no
                        // MinReadings.
                        RuleId = Id(),
                        Name = localizer["Mean ≥ NDFT"],
                        MetricId = "DFT",
                        Statistic = RuleStatistic.Mean,
                        Lower = 1.0,
                        ScaleFieldId = "ndft",
                        MinReadings = 5
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        Name = localizer["No reading below 80 % of NDFT"],
                        MetricId = "DFT",
                        Statistic = RuleStatistic.Min,
                        Lower = 0.8,
                        ScaleFieldId = "ndft"
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        Name = localizer["At most 20 % of readings below NDFT"],
                        MetricId = "DFT",
                        Statistic = RuleStatistic.ShareBelow,
                        Threshold = 1.0,
                        Upper = 20,
                        ScaleFieldId = "ndft",
                        MinReadings = 5
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        Name = localizer["No reading above 3 × NDFT"],
                        MetricId = "DFT",
                        Statistic = RuleStatistic.Max,
                        Upper = 3.0,
                        ScaleFieldId = "ndft"
                    },
                ]
            },
        ]
    };

    /// <summary>
    /// This is the only sample that sets DeviceClass, here "glossmeter". Its template-level rule
    /// puts the mean GLOSS60 between 85 and 95, with no warning band. The two panel nodes are
    /// identical apart from their names.
    /// </summary>
    private static JobTemplate GlossIncoming(IStringLocalizer localizer) => new()
    {
        Name = localizer["Incoming inspection – gloss"],
        Description = localizer["60° gloss on each panel of a delivery."],
        HeaderFields =
        [
            new() { FieldId = "batch", Label = localizer["Batch"], Required = true },
            new() { FieldId = "supplier", Label = localizer["Supplier"] },
            new() { FieldId = "customer", Label = localizer["Customer"] },
        ],
        DeviceClass = "glossmeter",
        Rules =
        [
            new AcceptanceRule
            {
                RuleId = Id(),
                MetricId = "GLOSS60",
                Statistic = RuleStatistic.Mean,
                Lower = 85,
                Upper = 95,
            }
        ],
        Nodes =
        [
            new JobNode
            {
                // The calibration confirmation comes first in Nodes, before both panels.
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Calibrate the gloss meter"],
                Instructions = localizer["Calibrate on the tile that belongs to the instrument."],
                Check = JobCheckKind.Confirm
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Position,
                Name = localizer["Panel 1"],
                MetricIds = ["GLOSS60"],
                MinCount = 5,
                MaxCount = 5,
                Rules =
                [
                    new AcceptanceRule
                    {
                        // Each reading on the panel must lie in 85–95. The warning band 87–93 sits
                        // inside that. For example, a reading of 86 is within the limits but
                        // outside the warning band. The Range rule allows at most 1.5 between
                        // highest and lowest reading. With MinCount and MaxCount both 5, a panel
                        // holds exactly five readings, so MinReadings = 3 is always met once the
                        // panel is complete. Readings of 88.0, 89.2 and 89.6 give a range of 1.6,
                        // which exceeds the limit.
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.Each,
                        Lower = 85,
                        Upper = 95,
                        WarningLower = 87,
                        WarningUpper = 93
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.Range,
                        Upper = 1.5,
                        MinReadings = 3
                    }
                ]
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Position,
                Name = localizer["Panel 2"],
                MetricIds = ["GLOSS60"],
                MinCount = 5,
                MaxCount = 5,
                Rules =
                [
                    new AcceptanceRule
                    {
                        // These rules are an exact copy of Panel 1's rules with new identifiers. A
                        // change in limits must be made in both nodes to keep the panels
                        // consistent.
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.Each,
                        Lower = 85,
                        Upper = 95,
                        WarningLower = 87,
                        WarningUpper = 93
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.Range,
                        Upper = 1.5,
                        MinReadings = 3
                    }
                ]
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Visual defects?"],
                Check = JobCheckKind.Text,
                ExpectedValue = "no",
                PhotoRequired = false
            },
        ]
    };

    /// <summary>
    /// The "dft" header field is a Number but not Required, unlike "sample". The nodes go in order:
    /// cut, optional photograph, then numeric class entry.
    /// </summary>
    private static JobTemplate CrossCut(IStringLocalizer localizer) => new()
    {
        Name = localizer["Cross-cut adhesion (ISO 2409)"],
        Description = localizer["Lattice cut, image analysis and classification 0–5."],
        HeaderFields =
        [
            new() { FieldId = "sample", Label = localizer["Sample"], Required = true },
            new() { FieldId = "dft", Label = localizer["Film thickness (µm)"], Kind = JobFieldKind.Number },
        ],
        Nodes =
        [
            new JobNode
            {
                // The spacing rules live only in the instruction text. No rule in this template
                // reads the "dft" header field to choose a spacing.
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Cut the lattice"],
                Instructions = localizer["Six cuts in each direction; spacing 1 mm up to 60 µm, 2 mm up to 120 µm, 3 mm above. Brush and apply the tape."],
                Check = JobCheckKind.Confirm
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.ImageAnalysis,
                Name = localizer["Photograph the cut"],
                ImageSource = JobImageSource.Device,
                Optional = true,
                // Image Lab recipe / AI model are chosen per node in the designer.
                Instructions = localizer["Choose the Image Lab recipe or AI model for the cross-cut analysis in the designer."]
            },
            new JobNode
            {
                NodeId = Id(),
                Kind = JobNodeKind.Instruction,
                Name = localizer["Classification (0–5)"],
                Check = JobCheckKind.Number,
                Rules =
                [
                    new AcceptanceRule
                    {
                        // MetricId "$value" is used here on a node whose Check is Number rather
                        // than on a Position node with MetricIds. The Each statistic with Lower 0
                        // and Upper 1 matches the "Class 0 or 1" name. For example, an entered 2
                        // lies above Upper.
                        RuleId = Id(),
                        Name = localizer["Class 0 or 1"],
                        MetricId = "$value",
                        Statistic = RuleStatistic.Each,
                        Lower = 0,
                        Upper = 1
                    }
                ]
            },
        ]
    };

    /// <summary>
    /// This template has a single Position node and no template-level rules. Both rules require all
    /// ten readings.
    /// </summary>
    private static JobTemplate Repeatability(IStringLocalizer localizer) => new()
    {
        Name = localizer["Instrument repeatability check"],
        Description = localizer["Ten readings without moving the instrument."],
        HeaderFields =
        [
            new() { FieldId = "tile", Label = localizer["Reference tile"], Required = true },
        ],
        Nodes =
        [
            new JobNode
            {
                // MinCount and MaxCount are both 10, so the node takes exactly the ten readings
                // both rules ask for through MinReadings = 10.
                NodeId = Id(),
                Kind = JobNodeKind.Position,
                Name = localizer["Readings on the tile"],
                MetricIds = ["GLOSS60"],
                MinCount = 10,
                MaxCount = 10,
                Instructions = localizer["Keep the instrument on the same spot for all readings."],
                Rules =
                [
                    new AcceptanceRule
                    {
                        // The range must stay at or under 0.5, and WarningUpper 0.3 marks a
                        // tighter band. For example, readings from 90.1 to 90.5 give a range of
                        // 0.4: inside the limit but past the warning value. The StdDev rule has an
                        // Upper of 1.5 and sets no warning value.
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.Range,
                        Upper = 0.5,
                        WarningUpper = 0.3,
                        MinReadings = 10
                    },
                    new AcceptanceRule
                    {
                        RuleId = Id(),
                        MetricId = "GLOSS60",
                        Statistic = RuleStatistic.StdDev,
                        Upper = 1.5,
                        MinReadings = 10
                    },
                ]
            },
        ]
    };
}
