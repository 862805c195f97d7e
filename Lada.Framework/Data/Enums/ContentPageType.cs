/*
 * Page kinds of an article in the content store. The kinds are pillar and hub pages, route and
 * district satellites, blog subtypes, news, brand and locator pages, and longer article and feed
 * formats.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Loại trang của một bài trong kho nội dung.</summary>
public enum ContentPageType
{
    /// <summary>
    /// Pillar is 0, so an unset ContentPageType field reads as Pillar.
    /// </summary>
    [Description("Trang trụ")]
    Pillar = 0,
    [Description("Trang loại hàng")]
    CategoryHub = 1,
    [Description("Vệ tinh tuyến")]
    SatelliteRoute = 2,
    [Description("Vệ tinh huyện")]
    SatelliteDistrict = 3,
    /// <summary>
    /// The seven Blog members take values 4 through 10. Every member carries an explicit value, 0
    /// through 24 with no gaps, so no number depends on the order of declaration.
    /// </summary>
    [Description("Blog hướng dẫn")]
    BlogHowTo = 4,
    [Description("Blog so sánh")]
    BlogComparison = 5,
    [Description("Blog số liệu")]
    BlogData = 6,
    [Description("Blog B2B")]
    BlogB2B = 7,
    [Description("Blog chủ shop")]
    BlogShopOwner = 8,
    [Description("Blog tài xế")]
    BlogDriver = 9,
    [Description("Blog pháp lý")]
    BlogLegal = 10,
    [Description("Tin bưu cục")]
    BranchNews = 11,
    [Description("Tin dịch vụ")]
    ServiceNews = 12,
    [Description("Phóng sự")]
    Feature = 13,
    [Description("Trang thương hiệu")]
    Brand = 14,
    /// <summary>
    /// Members from 15 onward name complete page or article formats rather than blog subtypes.
    /// </summary>
    [Description("Trang tìm bưu cục")]
    BranchLocatorPage = 15,
    [Description("Câu chuyện khách hàng")]
    CustomerStoryArticle = 16,
    [Description("Bài hướng dẫn đầy đủ")]
    HowToGuideFullArticle = 17,
    [Description("Bài phỏng vấn")]
    InterviewArticle = 18,
    [Description("Bài tin tức")]
    NewsArticle = 19,
    [Description("Dòng tin")]
    StoryLinesFeed = 20,
    [Description("Tóm tắt dòng tin")]
    StoryLinesFeedSummary = 21,
    [Description("Trợ lý Tết")]
    TetAssistantExperience = 22,
    [Description("Bài lý thuyết và chính sách")]
    TheoryAndPolicyArticle = 23,
    [Description("Bài lý thuyết và câu chuyện dịch vụ")]
    TheoryAndServiceStoryArticle = 24,
}
