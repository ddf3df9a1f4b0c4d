using System;
using Remote.Sdk.Models;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// One chat message of an incident, stored in SQLite. Wraps the SDK message: id, author,
    /// content, time, type and file metadata live on Entity, while incident id, ownership and
    /// author name are kept here.
    /// </summary>
    public class MessageModel : IStorableModel<long>
    {
        private Message entity;

        public MessageModel()
        {
            entity = new Message();
        }

        /// <summary>
        /// A new message of the given user in the given incident, not yet sent.
        /// </summary>
        public MessageModel(Guid userId, long incidentId) : this()
        {
            Author = userId;
            IncidentId = incidentId;
            IsMine = true;
        }

        /// <summary>
        /// Wraps a message received from the service; it is the user's own when its author is
        /// userId.
        /// </summary>
        public MessageModel(Message entity, Guid userId, long incidentId)
        {
            this.entity = entity ?? throw new ArgumentNullException(nameof(entity));
            IncidentId = incidentId;
            IsMine = entity.Author == userId;
        }

        /// <summary>
        /// The SDK message; replacing it changes every value read from it.
        /// </summary>
        [Ignore]
        public Message Entity
        {
            get => entity;
            set => entity = value;
        }

        /// <summary>
        /// 0 until the service has assigned an id.
        /// </summary>
        public long Id
        {
            get => entity.Id ?? 0;
            set => entity.Id = value;
        }

        public long IncidentId { get; set; }

        public Guid Author
        {
            get => entity.Author;
            set => entity.Author = value;
        }

        public string AuthorName { get; set; }

        /// <summary>
        /// Text of a text message, the file id of a file message, or the payload of a status
        /// message.
        /// </summary>
        public string Content
        {
            get => entity.Content;
            set => entity.Content = value;
        }

        public DateTime CreateDateTime
        {
            get => entity.Created;
            set => entity.Created = value;
        }

        public MessageType Type
        {
            get => entity.MessageType;
            set => entity.MessageType = value;
        }

        public bool IsMine { get; set; }

        /// <summary>
        /// True while the message has no service id yet, e.g. a file message still uploading.
        /// </summary>
        [Ignore]
        public bool IsNew => !entity.Id.HasValue;

        public long? FileSize
        {
            get => entity.FileMetadata?.Size;
            set => SetFileMetadata(value, (metadata, size) => metadata.Size = size);
        }

        public string MimeType
        {
            get => entity.FileMetadata?.MimeType;
            set => SetFileMetadata(value, (metadata, mimeType) => metadata.MimeType = mimeType);
        }

        /// <summary>
        /// File id of the thumbnail of a file message.
        /// </summary>
        public Guid? Thumbnail
        {
            get => entity.FileMetadata?.ThumbnailId;
            set => SetFileMetadata(value, (metadata, thumbnailId) => metadata.ThumbnailId = thumbnailId);
        }

        /// <summary>
        /// File metadata is created on the first non-null value, so messages without a file keep
        /// none.
        /// </summary>
        private void SetFileMetadata<T>(T value, Action<FileMetadata, T> setter)
        {
            if (entity.FileMetadata == null)
            {
                if (value == null)
                {
                    return;
                }

                entity.FileMetadata = new FileMetadata();
            }

            setter(entity.FileMetadata, value);
        }
    }
}
