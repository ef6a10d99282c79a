namespace RenneLix.Data;

/// <summary>What this PC is: a camera that records, or a viewer of the bridge's cameras.</summary>
public enum AppMode { Camera, Viewer }

public enum CameraScreenKind { ModePicker, SignIn, Pair, Repair, Permission, Camera, ViewerList, ViewerDetail }

public enum VideoQuality { Sd, Hd, Fhd }

public enum BitrateMode { Eco, Balanced, Quality }

/// <summary>Off: every segment, no motion shown. Smart: every segment, motion-less ones go first when the
/// archive is full. Only: segments without motion are dropped.</summary>
public enum MotionMode { Off, Smart, Only }

public enum LensChoice { Back, Front, External }

public enum SegmentLength { S30, S60, S120, S300 }

public enum FrameRate { F10, F15, F24, F30 }

public enum ArchiveSize { G5, G10, G20, G50, G100 }

/// <summary>How the bridge can carry this camera's video.</summary>
public enum VideoStatus { Secure, BridgeOld, NeedsTlsPair, ServerUnavailable, OwnedByOtherDevice, TransferPending, CameraLimit }

/// <summary>Why a viewer cannot watch a listed camera.</summary>
public enum ViewerBlock { NeedsUpdate, NeedsTlsPair }

public static class VideoStatusWire
{
    /// <summary>The bridge's word for a video status; null for no or an unknown word.</summary>
    public static VideoStatus? Parse(string? word) => word switch
    {
        "secure" => VideoStatus.Secure,
        "bridge_old" => VideoStatus.BridgeOld,
        "needs_tls_pair" => VideoStatus.NeedsTlsPair,
        "server_unavailable" => VideoStatus.ServerUnavailable,
        "owned_by_other_device" => VideoStatus.OwnedByOtherDevice,
        "transfer_pending" => VideoStatus.TransferPending,
        "camera_limit" => VideoStatus.CameraLimit,
        _ => null,
    };
}
