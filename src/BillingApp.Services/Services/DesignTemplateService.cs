/*
 * Plain data types for invoice and sticker design templates. Each template stores its layout as a
 * JSON string, which defaults to an empty object. Assigned templates are grouped by kind, with
 * optional default ids, and a chosen assignment takes one invoice id and several sticker ids.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace BillingApp.Services;

public sealed class DesignTemplateDto
{
    public long Id { get; init; }
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public bool Active { get; init; } = true;
    public string BodyJson { get; init; } = "{}";
}

public sealed class AssignedDesigns
{
    public long? DefaultInvoiceId { get; init; }
    public long? DefaultStickerId { get; init; }
    public List<DesignTemplateDto> Invoice { get; init; } = new();
    public List<DesignTemplateDto> Sticker { get; init; } = new();
}

public sealed class DesignAssignment
{
    public long? InvoiceTemplateId { get; init; }
    public long? DefaultStickerTemplateId { get; init; }
    public List<long> StickerTemplateIds { get; init; } = new();
}
