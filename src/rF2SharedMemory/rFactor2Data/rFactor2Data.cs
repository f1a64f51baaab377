/*
 * Declares value types that mirror fixed-layout shared-memory buffers, plus the adapted forms that
 * arrive as JSON from the hub. Sequential layout with Pack = 4 and fixed-size ByValArray fields
 * fix each field's offset and size for marshalling. JsonIgnore from System.Text.Json.Serialization
 * marks the version counters and other fields to leave out of JSON. The adapted scoring and
 * telemetry types are what Program deserializes for each hub message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;


namespace rF2SharedMemory.rFactor2Data
{
    /// <summary>
    /// Each member is a distinct bit, so buffers combine with bitwise OR, e.g. Telemetry | Scoring
    /// = 3; All = 255 sets all eight bits.
    /// </summary>
    internal enum SubscribedBuffer
    {
        Telemetry = 1,
        Scoring = 2,
        Rules = 4,
        MultiRules = 8,
        ForceFeedback = 16,
        Graphics = 32,
        PitInfo = 64,
        Weather = 128,
        All = 255
    }
    /// <summary>
    /// Two 4-byte counters put mForceValue at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2ForceFeedback
    {
        public uint mVersionUpdateBegin;
        public  uint mVersionUpdateEnd;
        public double mForceValue;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2Graphics 
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public rF2GraphicsInfo mGraphicsInfo;
    }

    /// <summary>
    /// SizeConst fixes the marshalled length whatever the managed array holds, e.g. mHWND always
    /// takes 8 bytes and mExpansion 128.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2GraphicsInfo
    {
        public rF2Vec3 mCamPos;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public rF2Vec3[] mCamOri;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mHWND;
        public double mAmbientRed;
        public double mAmbientGreen;
        public double mAmbientBlue;
        public int mID;
        public int mCameraType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] mExpansion;
    }

    /// <summary>
    /// With Pack = 4, mfRetVal starts at 4 + 4 + 4 + 96 = 108, a multiple of 4, so no padding goes
    /// before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2HWControl
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public int mLayoutVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
        public byte[] mControlName;
        public double mfRetVal;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2MappedBufferVersionBlock
    {
        [JsonIgnore]
        public uint mVersionUpdateBegin;
        [JsonIgnore]
        public uint mVersionUpdateEnd;
    }

    /// <summary>
    /// The same two counters as the plain version block plus mBytesUpdatedHint, 12 bytes in all,
    /// every field left out of JSON.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2MappedBufferVersionBlockWithSize
    {
        [JsonIgnore]
        public uint mVersionUpdateBegin;
        [JsonIgnore]
        public uint mVersionUpdateEnd;
        [JsonIgnore]
        public int mBytesUpdatedHint;
    };

    /// <summary>
    /// Twenty-four one-byte options fill offsets 0 to 23, so the first float lands at offset 24
    /// with no padding; only mInvulnerable and mFuelMult are kept in JSON.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2PhysicsOptions
    {
        [JsonIgnore]
        public byte mTractionControl;
        [JsonIgnore]
        public byte mAntiLockBrakes;
        [JsonIgnore]
        public byte mStabilityControl;
        [JsonIgnore]
        public byte mAutoShift;
        [JsonIgnore]
        public byte mAutoClutch;
        public byte mInvulnerable;
        [JsonIgnore]
        public byte mOppositeLock;
        [JsonIgnore]
        public byte mSteeringHelp;
        [JsonIgnore]
        public byte mBrakingHelp;
        [JsonIgnore]
        public byte mSpinRecovery;
        [JsonIgnore]
        public byte mAutoPit;
        [JsonIgnore]
        public byte mAutoLift;
        [JsonIgnore]
        public byte mAutoBlip;
        public byte mFuelMult;
        [JsonIgnore]
        public byte mTireMult;
        [JsonIgnore]
        public byte mMechFail;
        [JsonIgnore]
        public byte mAllowPitcrewPush;
        [JsonIgnore]
        public byte mRepeatShifts;
        [JsonIgnore]
        public byte mHoldClutch;
        [JsonIgnore]
        public byte mAutoReverse;
        [JsonIgnore]
        public byte mAlternateNeutral;
        [JsonIgnore]
        public byte mAIControl;
        [JsonIgnore]
        public byte mUnused1;
        [JsonIgnore]
        public byte mUnused2;
        [JsonIgnore]
        public float mManualShiftOverrideTime;
        [JsonIgnore]
        public float mAutoShiftOverrideTime;
        [JsonIgnore]
        public float mSpeedSensitiveSteering;
        [JsonIgnore]
        public float mSteerRatioSpeed;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2PitInfo
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public rF2PitMenu mPitMneu;
    }

    /// <summary>
    /// Fixed 32-byte buffers; 4 + 32 + 4 + 32 + 4 = 76 bytes come before the 256-byte mExpansion,
    /// 332 in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2PitMenu
    {
        public int mCategoryIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mCategoryName;
        public int mChoiceIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mChoiceString;
        public int mNumChoices;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] mExpansion;
    }

    /// <summary>
    /// mActions and mParticipants marshal as exactly 128 elements each; only mActions is left out
    /// of JSON, while mTrackRules and mParticipants are kept.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2Rules
    {
        [JsonIgnore]
        public uint mVersionUpdateBegin;
        [JsonIgnore]
        public uint mVersionUpdateEnd;
        [JsonIgnore]
        public int mBytesUpdatedHint;
        public rF2TrackRules mTrackRules;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        [JsonIgnore]
        public rF2TrackRulesAction[] mActions;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public rF2TrackRulesParticipant[] mParticipants;
    }

    /// <summary>
    /// Program reads mScoringInfoAdapted.mNumVehicles to decide whether mVehiclesAdapted holds
    /// cars; the 128 SizeConst affects only marshalling, so a JSON array may have any length, or be
    /// absent and leave the field null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2ScoringAdapted
    {
        [JsonIgnore]
        public uint mVersionUpdateBegin;
        [JsonIgnore]
        public uint mVersionUpdateEnd;
        [JsonIgnore]
        public int mBytesUpdatedHint;
        public rF2ScoringInfoAdapted mScoringInfoAdapted;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public rF2VehicleScoringAdapted[] mVehiclesAdapted;
    }

    public struct rF2SelectedDataFromLiveStream
    {
        public rF2SelectedDataFromLiveStreamData mSelectedData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2SelectedDataFromLiveStreamData 
    {
        public Int32 mSelectedDriverID;
    }

    /// <summary>
    /// mGamePhase is one byte followed by an Int32, so Pack = 4 adds 3 padding bytes and mSession
    /// starts at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2SessionTransitionCapture
    {
        [JsonIgnore]
        public byte mGamePhase;
        [JsonIgnore]
        public Int32 mSession;
        public Int32 mNumScoringVehicles;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public rF2VehScoringCapture[] mScoringVehicles;
    };

    /// <summary>
    /// Unlike the scoring type, the vehicle count sits at the top level; Program writes telemetry
    /// only when mNumVehicles is positive and mVehiclesAdapted is not null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2TelemetryAdapted
    {
        [JsonIgnore]
        public uint mVersionUpdateBegin;
        [JsonIgnore]
        public uint mVersionUpdateEnd;
        [JsonIgnore]
        public int mBytesUpdatedHint;
        public int mNumVehicles;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public rF2VehicleTelemetryAdapted[] mVehiclesAdapted;
    };

    // Named only by fields of buffers that this program never reads, so they carry no members.
    public struct rF2Vec3 { }
    public struct rF2TrackRules { }
    public struct rF2TrackRulesAction { }
    public struct rF2TrackRulesParticipant { }
    public struct rF2VehScoringCapture { }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2ScoringInfoAdapted
    {
        public double mLapDist;
        public int mNumVehicles;
    }

    /// <summary>
    /// Names are plain strings in the hub's JSON; mInPits is 1 while the car is in the pit lane.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2VehicleScoringAdapted
    {
        public int mID;
        public string mDriverName;
        public string mVehicleName;
        public double mLapDist;
        public byte mPlace;
        public double mBestLapTime;
        public byte mInPits;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct rF2VehicleTelemetryAdapted
    {
        public int mID;
        public int mLapNumber;
        public double mFuel;
    }
}
