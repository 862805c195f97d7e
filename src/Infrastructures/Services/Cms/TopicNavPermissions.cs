namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Role-code suy từ APP_USER_ROLE (mỗi gate UI trên /cms/topic/nav).
/// Founder ⇒ mọi gate bật. Thuần hàm — không phụ thuộc HttpContext (test rời).
/// </summary>
public static class TopicNavPermissions
{
    private const string Founder = "Founder";

    // Các mã APP_USER_ROLE hiện hành.
    public const string SaveRole = "Topic.CreateOrUpdate";
    public const string UploadPictureRole = "Picture.UploadTopicContentPicture";
    public const string PublishRole = "Topic.Publish";
    public const string PreviewRole = "Topic.GetById"; // có thể xem ⇒ có preview
    public const string DeleteRole = "Topic.Delete";

    public static TopicNavFlags Resolve(IReadOnlyCollection<string> roles)
    {
        // With no roles, or a null collection, every button is hidden.
        if (roles == null || roles.Count == 0)
            return new TopicNavFlags(false, false, false, false, false, false);

        // Founder turns on every flag no matter which other codes are present.
        bool founder = roles.Contains(Founder);
        // Tạo ⇒ SaveRole; Xoá ⇒ DeleteRole; Preview ⇒ PreviewRole.
        return new TopicNavFlags(
            founder || roles.Contains(SaveRole),
            founder || roles.Contains(UploadPictureRole),
            founder || roles.Contains(PublishRole),
            founder || roles.Contains(PreviewRole),
            founder || roles.Contains(SaveRole),
            founder || roles.Contains(DeleteRole));
    }
}

/// <summary>
/// Role-cờ cho UI nav (gate xem/ẩn nút CRUD theo mã quyền).
/// </summary>
public sealed record TopicNavFlags(
    bool CanSave,
    bool CanUploadPicture,
    bool CanPublish,
    bool CanPreview,
    bool CanCreate,
    bool CanDelete);
