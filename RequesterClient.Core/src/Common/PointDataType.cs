namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    /// <summary>
    /// Kinds of drawing and pointer messages exchanged during a call. The values cross the wire, so
    /// appending keeps existing values stable.
    /// </summary>
    public enum PointDataType

    {

        Undefined,

        Point,

        EndLine,

        UndoLine,

        NewLine,

        CancelLine,

        ProtocolVersion,

        ClearAllLines,

        Image,

        Unfreeze,



        // The user is using one or more pointers in the camera feed or the virtual space

        Pointer,

        CallViewState,



        // Anchor list containing one or more pointers

        ArPointers,



        // A remote user used an ar pointer. Contains the pointer id and controlling user id

        RemoteArPointer,



        // The ar state of a remote user has changed.

        ArStateChanged,

        ArPointData = ArPointers

    }

}
