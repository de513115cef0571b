/*
 * Wraps a Part so a data-bound grid can show and edit it. DisplayName attributes name the columns,
 * and Browsable(false) keeps members out of view. The text setters write back to the part, turning
 * null into empty and trimming most values. When a split group is supplied, the Total column and
 * status come from the whole group rather than this one record.
 */
using System.ComponentModel;
using WarehouseInventory.Core.Models;
using WarehouseInventory.Core.Services;

namespace WarehouseInventory.App;

/// <summary>One part as the grid shows it, with the part's group when it is kept in several places.</summary>
public sealed class PartRow
{
    public PartRow(Part part, PartGroup? group = null)
    {
        Part = part;
        Group = group;
    }

    [Browsable(false)]
    public Part Part { get; }

    [Browsable(false)]
    public PartGroup? Group { get; }

    [DisplayName("Total")]
    public string TotalOnHand => Group is { IsSplit: true } group ? group.TotalQuantity.ToString() : "";

    [Browsable(false)]
    public bool IsSplit => Group?.IsSplit ?? false;

    [Browsable(false)]
    public int Id => Part.Id;

    [DisplayName("Owner")]
    public string Owner => Part.OwnerCode;

    [DisplayName("Manufacturer")]
    public string Manufacturer
    {
        get => Part.Manufacturer;
        // Identifying text fields are trimmed on write, so stray spaces from grid editing are not
        // stored.
        set => Part.Manufacturer = (value ?? "").Trim();
    }

    [DisplayName("Vendor")]
    public string Vendor
    {
        get => Part.Vendor;
        set => Part.Vendor = (value ?? "").Trim();
    }

    [DisplayName("Assigned To")]
    public string AssignedTo
    {
        get => Part.AssignedTo;
        set => Part.AssignedTo = (value ?? "").Trim();
    }

    [DisplayName("Serial / Tag")]
    public string SerialOrTag => Part.ToolTag;

    [DisplayName("Manufacturer Part #")]
    public string PartNumber
    {
        get => Part.ManufacturerPartNumber;
        set => Part.ManufacturerPartNumber = (value ?? "").Trim();
    }

    [DisplayName("Description")]
    public string Description
    {
        get => Part.Description;
        // Description and Notes only replace null with empty and keep their spacing as typed.
        set => Part.Description = value ?? "";
    }

    [DisplayName("Section")]
    public string Section
    {
        get => Part.Section;
        set => Part.Section = (value ?? "").Trim();
    }

    [DisplayName("Aisle")]
    public string Aisle
    {
        get => Part.Aisle;
        set => Part.Aisle = (value ?? "").Trim();
    }

    /// <summary>
    /// Read-only in the grid, since no setter is exposed for quantity.
    /// </summary>
    [DisplayName("Quantity")]
    public int Count => Part.Quantity;

    [DisplayName("Min")]
    public int? Min
    {
        get => Part.Minimum;
        set => Part.Minimum = value;
    }

    [DisplayName("Max")]
    public int? Max
    {
        get => Part.Maximum;
        set => Part.Maximum = value;
    }

    [DisplayName("Units")]
    public string Uom
    {
        get => Part.UnitOfMeasure;
        // Units typed in the grid are passed through UnitOfMeasure.Normalize before they are
        // stored.
        set => Part.UnitOfMeasure = UnitOfMeasure.Normalize(value);
    }

    [DisplayName("Status")]
    public string Status => StockStatusCalculator.Describe(StockStatus);

    [DisplayName("Notes")]
    public string Notes
    {
        get => Part.Notes;
        set => Part.Notes = value ?? "";
    }

    [DisplayName("Updated")]
    public DateTime Updated => Part.UpdatedUtc.ToLocalTime();

    /// <summary>
    /// The group's status takes precedence, so a split part is judged on its total. A record with
    /// no group is evaluated on its own.
    /// </summary>
    [Browsable(false)]
    public StockStatus StockStatus => Group?.Status ?? StockStatusCalculator.Evaluate(Part);
}
