namespace Lada.Framework.Data.Enums;

/// <summary>Kind of a content block (product, topic, internal news).</summary>
public enum ProductBlockType
{
    Text = 1,
    Html = 2,
    Image = 3,
    Gallery = 4,
    Slideshow = 5,
    Video = 6,
    Hero = 7,
    Features = 8,
    Steps = 9,
    Stats = 10,
    KeyFacts = 11,
    PriceTable = 12,
    Faq = 13,
    Cta = 14,
    LeadForm = 15,
    Documents = 16
}
