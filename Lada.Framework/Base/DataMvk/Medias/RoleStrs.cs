/*
 * Holds the permission names as constant strings, grouped in nested classes by screen, each value
 * spelled as the class name, a dot and the action. Because they are const, each can be passed
 * straight into an authorization attribute.
 */
namespace Lada.Framework.Base.DataMvk.Medias;

/// <summary>
/// Role names the controllers authorize on, in the "Screen.Action" form the permission seed uses.
/// Constants, so they can stand in attributes.
/// </summary>
public static class RoleStrs
{
    public static class KpiAssignment
    {
        /// <summary>
        /// The string value, not the constant's name, is what a check sees, so editing a value
        /// changes which permission every attribute using it asks for.
        /// </summary>
        public const string Search = "KpiAssignment.Search";
        public const string CreateOrUpdate = "KpiAssignment.CreateOrUpdate";
        public const string Assign = "KpiAssignment.Assign";
        public const string Delete = "KpiAssignment.Delete";
        public const string Close = "KpiAssignment.Close";
    }

    public static class KpiPeriodicReview
    {
        public const string Search = "KpiPeriodicReview.Search";
        public const string CreateOrUpdate = "KpiPeriodicReview.CreateOrUpdate";
    }

    public static class Picture
    {
        /// <summary>
        /// There is one permission per upload target, so each kind of picture upload can be granted
        /// on its own.
        /// </summary>
        public const string UploadPostContentPicture = "Picture.UploadPostContentPicture";
        public const string UploadPostThumbPicture = "Picture.UploadPostThumbPicture";
        public const string UploadJobPostContentPicture = "Picture.UploadJobPostContentPicture";
        public const string UploadJobPostThumbPicture = "Picture.UploadJobPostThumbPicture";
        public const string UploadOrderPicture = "Picture.UploadOrderPicture";
        public const string UploadProductThumbPicture = "Picture.UploadProductThumbPicture";
        public const string UploadProductContentPicture = "Picture.UploadProductContentPicture";
        public const string UploadTopicContentPicture = "Picture.UploadTopicContentPicture";
        public const string UploadLessonContentPicture = "Picture.UploadLessonContentPicture";
        public const string UploadGeneralPicture = "Picture.UploadGeneralPicture";
    }

    public static class InternalNews
    {
        public const string Manage = "InternalNews.Manage";
        public const string PublishAll = "InternalNews.PublishAll";
    }
}
