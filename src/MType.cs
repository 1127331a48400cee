namespace Elnovik.Mime {
    /// <summary>
    /// The primary types of a media type. Null stands for no type; Unknown for a type that
    /// none of the others names.
    /// </summary>
    public enum MType {
        Null,
        Unknown,
        Text,
        Image,
        Audio,
        Video,
        Application,
        Message,
        Multipart,
        Model
    }
}
