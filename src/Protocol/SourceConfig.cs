using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace TelreLia.MediaNode.Protocol {
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class SourceConfig : pb::IMessage<SourceConfig>, global::System.IEquatable<SourceConfig>, pb::IDeepCloneable<SourceConfig>, pb::IBufferMessage {
        private static readonly pb::MessageParser<SourceConfig> _parser = new pb::MessageParser<SourceConfig>(() => new SourceConfig());
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for the two optional bools: bit 1 is ScaleVideo and bit 2 is Enabled.
        /// Every other scalar has no presence, and its zero or empty value means "not set".
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<SourceConfig> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Index 3 is this message's position in the file descriptor's message list; reordering
            // the messages in the .proto file moves it.
            get { return MedianodeReflection.Descriptor.MessageTypes[3]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SourceConfig() {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SourceConfig(SourceConfig other) : this() {
            // The presence bits are copied too, so a clone keeps the difference between
            // "explicitly false" and "unset" for ScaleVideo and Enabled.
            _hasBits0 = other._hasBits0;
            id_ = other.id_;
            kind_ = other.kind_;
            label_ = other.label_;
            generatorId_ = other.generatorId_;
            width_ = other.width_;
            height_ = other.height_;
            fps_ = other.fps_;
            patternKind_ = other.patternKind_;
            frequencyHz_ = other.frequencyHz_;
            ringPath_ = other.ringPath_;
            url_ = other.url_;
            name_ = other.name_;
            deviceName_ = other.deviceName_;
            multicastAddress_ = other.multicastAddress_;
            port_ = other.port_;
            channels_ = other.channels_;
            sampleRate_ = other.sampleRate_;
            listen_ = other.listen_;
            scaleVideo_ = other.scaleVideo_;
            roomName_ = other.roomName_;
            rtcUrl_ = other.rtcUrl_;
            rtcToken_ = other.rtcToken_;
            showserverSourceId_ = other.showserverSourceId_;
            identity_ = other.identity_;
            username_ = other.username_;
            password_ = other.password_;
            interactiveId_ = other.interactiveId_;
            surfaceId_ = other.surfaceId_;
            enabled_ = other.enabled_;
            // Unknown fields are deep-cloned. All the other fields are strings or value types, and
            // since strings are immutable, sharing them between copies is harmless.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public SourceConfig Clone() {
            return new SourceConfig(this);
        }

        public const int IdFieldNumber = 1;
        private string id_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Id {
            get { return id_; }
            // Like every string setter here, this rejects null with an exception; use "" to clear
            // the field.
            set { id_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int KindFieldNumber = 2;
        private string kind_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Kind {
            get { return kind_; }
            set { kind_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int LabelFieldNumber = 3;
        private string label_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Label {
            get { return label_; }
            set { label_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int GeneratorIdFieldNumber = 4;
        private string generatorId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string GeneratorId {
            get { return generatorId_; }
            set { generatorId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int WidthFieldNumber = 5;
        private int width_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Width {
            get { return width_; }
            set { width_ = value; }
        }

        public const int HeightFieldNumber = 6;
        private int height_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Height {
            get { return height_; }
            set { height_ = value; }
        }

        public const int FpsFieldNumber = 7;
        private int fps_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Fps {
            get { return fps_; }
            set { fps_ = value; }
        }

        public const int PatternKindFieldNumber = 8;
        private string patternKind_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string PatternKind {
            get { return patternKind_; }
            set { patternKind_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int FrequencyHzFieldNumber = 9;
        private float frequencyHz_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public float FrequencyHz {
            get { return frequencyHz_; }
            set { frequencyHz_ = value; }
        }

        public const int RingPathFieldNumber = 10;
        private string ringPath_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RingPath {
            get { return ringPath_; }
            set { ringPath_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int UrlFieldNumber = 11;
        private string url_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Url {
            get { return url_; }
            set { url_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int NameFieldNumber = 12;
        private string name_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Name {
            get { return name_; }
            set { name_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int DeviceNameFieldNumber = 13;
        private string deviceName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string DeviceName {
            get { return deviceName_; }
            set { deviceName_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int MulticastAddressFieldNumber = 14;
        private string multicastAddress_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string MulticastAddress {
            get { return multicastAddress_; }
            set { multicastAddress_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int PortFieldNumber = 15;
        private int port_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Port {
            get { return port_; }
            set { port_ = value; }
        }

        public const int ChannelsFieldNumber = 16;
        private int channels_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Channels {
            get { return channels_; }
            set { channels_ = value; }
        }

        public const int SampleRateFieldNumber = 17;
        private int sampleRate_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int SampleRate {
            get { return sampleRate_; }
            set { sampleRate_ = value; }
        }

        public const int ListenFieldNumber = 18;
        private bool listen_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Listen {
            get { return listen_; }
            set { listen_ = value; }
        }

        public const int ScaleVideoFieldNumber = 19;
        private static readonly bool ScaleVideoDefaultValue = false;
        private bool scaleVideo_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool ScaleVideo {
            // Returns the default, false, when unset, so reading alone cannot tell explicit false
            // from absent; HasScaleVideo can.
            get { if ((_hasBits0 & 1) != 0) { return scaleVideo_; } else { return ScaleVideoDefaultValue; } }
            set {
                // Setting even false marks the field present, so it is then serialized and taken
                // over by MergeFrom.
                _hasBits0 |= 1;
                scaleVideo_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasScaleVideo {
            get { return (_hasBits0 & 1) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearScaleVideo() {
            // Only the presence bit is cleared; the stale scaleVideo_ value is hidden by the
            // getter rather than reset.
            _hasBits0 &= ~1;
        }

        public const int RoomNameFieldNumber = 20;
        private string roomName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RoomName {
            get { return roomName_; }
            set { roomName_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int RtcUrlFieldNumber = 21;
        private string rtcUrl_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RtcUrl {
            get { return rtcUrl_; }
            set { rtcUrl_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int RtcTokenFieldNumber = 22;
        private string rtcToken_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string RtcToken {
            get { return rtcToken_; }
            set { rtcToken_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int ShowserverSourceIdFieldNumber = 23;
        private string showserverSourceId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ShowserverSourceId {
            get { return showserverSourceId_; }
            set { showserverSourceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int IdentityFieldNumber = 24;
        private string identity_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Identity {
            get { return identity_; }
            set { identity_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int UsernameFieldNumber = 25;
        private string username_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Username {
            get { return username_; }
            set { username_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int PasswordFieldNumber = 26;
        private string password_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Password {
            get { return password_; }
            set { password_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int InteractiveIdFieldNumber = 27;
        private string interactiveId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string InteractiveId {
            get { return interactiveId_; }
            set { interactiveId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int SurfaceIdFieldNumber = 28;
        private string surfaceId_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string SurfaceId {
            get { return surfaceId_; }
            set { surfaceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public const int EnabledFieldNumber = 29;
        private static readonly bool EnabledDefaultValue = false;
        private bool enabled_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Enabled {
            // Same presence rule as ScaleVideo, using bit 2.
            get { if ((_hasBits0 & 2) != 0) { return enabled_; } else { return EnabledDefaultValue; } }
            set {
                _hasBits0 |= 2;
                enabled_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasEnabled {
            get { return (_hasBits0 & 2) != 0; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearEnabled() {
            _hasBits0 &= ~2;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as SourceConfig);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(SourceConfig other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Id != other.Id) return false;
            if (Kind != other.Kind) return false;
            if (Label != other.Label) return false;
            if (GeneratorId != other.GeneratorId) return false;
            if (Width != other.Width) return false;
            if (Height != other.Height) return false;
            if (Fps != other.Fps) return false;
            if (PatternKind != other.PatternKind) return false;
            // The float is compared bitwise, so NaN equals NaN while 0 and -0 differ, unlike the
            // == operator.
            if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(FrequencyHz, other.FrequencyHz)) return false;
            if (RingPath != other.RingPath) return false;
            if (Url != other.Url) return false;
            if (Name != other.Name) return false;
            if (DeviceName != other.DeviceName) return false;
            if (MulticastAddress != other.MulticastAddress) return false;
            if (Port != other.Port) return false;
            if (Channels != other.Channels) return false;
            if (SampleRate != other.SampleRate) return false;
            if (Listen != other.Listen) return false;
            if (ScaleVideo != other.ScaleVideo) return false;
            if (RoomName != other.RoomName) return false;
            if (RtcUrl != other.RtcUrl) return false;
            if (RtcToken != other.RtcToken) return false;
            if (ShowserverSourceId != other.ShowserverSourceId) return false;
            if (Identity != other.Identity) return false;
            if (Username != other.Username) return false;
            if (Password != other.Password) return false;
            if (InteractiveId != other.InteractiveId) return false;
            if (SurfaceId != other.SurfaceId) return false;
            if (Enabled != other.Enabled) return false;
            // Unknown fields take part in equality, so two messages carrying different
            // unrecognised data compare unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (Id.Length != 0) hash ^= Id.GetHashCode();
            if (Kind.Length != 0) hash ^= Kind.GetHashCode();
            if (Label.Length != 0) hash ^= Label.GetHashCode();
            if (GeneratorId.Length != 0) hash ^= GeneratorId.GetHashCode();
            if (Width != 0) hash ^= Width.GetHashCode();
            if (Height != 0) hash ^= Height.GetHashCode();
            if (Fps != 0) hash ^= Fps.GetHashCode();
            if (PatternKind.Length != 0) hash ^= PatternKind.GetHashCode();
            // A -0 value compares equal to 0F here and is left out of the hash, which stays
            // consistent because the hash only has to match for equal messages.
            if (FrequencyHz != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(FrequencyHz);
            if (RingPath.Length != 0) hash ^= RingPath.GetHashCode();
            if (Url.Length != 0) hash ^= Url.GetHashCode();
            if (Name.Length != 0) hash ^= Name.GetHashCode();
            if (DeviceName.Length != 0) hash ^= DeviceName.GetHashCode();
            if (MulticastAddress.Length != 0) hash ^= MulticastAddress.GetHashCode();
            if (Port != 0) hash ^= Port.GetHashCode();
            if (Channels != 0) hash ^= Channels.GetHashCode();
            if (SampleRate != 0) hash ^= SampleRate.GetHashCode();
            if (Listen != false) hash ^= Listen.GetHashCode();
            // For the presence-tracked bools the hash depends on whether the field was set, not on
            // its value being non-false, just as Equals does through the getters.
            if (HasScaleVideo) hash ^= ScaleVideo.GetHashCode();
            if (RoomName.Length != 0) hash ^= RoomName.GetHashCode();
            if (RtcUrl.Length != 0) hash ^= RtcUrl.GetHashCode();
            if (RtcToken.Length != 0) hash ^= RtcToken.GetHashCode();
            if (ShowserverSourceId.Length != 0) hash ^= ShowserverSourceId.GetHashCode();
            if (Identity.Length != 0) hash ^= Identity.GetHashCode();
            if (Username.Length != 0) hash ^= Username.GetHashCode();
            if (Password.Length != 0) hash ^= Password.GetHashCode();
            if (InteractiveId.Length != 0) hash ^= InteractiveId.GetHashCode();
            if (SurfaceId.Length != 0) hash ^= SurfaceId.GetHashCode();
            if (HasEnabled) hash ^= Enabled.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Each tag byte is (field number << 3) | wire type. Here 10 is field 1 with wire type
            // 2, length-delimited.
            if (Id.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(Id);
            }
            if (Kind.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(Kind);
            }
            if (Label.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(Label);
            }
            if (GeneratorId.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(GeneratorId);
            }
            if (Width != 0) {
                output.WriteRawTag(40);
                output.WriteInt32(Width);
            }
            if (Height != 0) {
                output.WriteRawTag(48);
                output.WriteInt32(Height);
            }
            if (Fps != 0) {
                output.WriteRawTag(56);
                output.WriteInt32(Fps);
            }
            if (PatternKind.Length != 0) {
                output.WriteRawTag(66);
                output.WriteString(PatternKind);
            }
            if (FrequencyHz != 0F) {
                // 77 is field 9 with wire type 5, a fixed 4-byte float; CalculateSize counts it as
                // 1 + 4.
                output.WriteRawTag(77);
                output.WriteFloat(FrequencyHz);
            }
            if (RingPath.Length != 0) {
                output.WriteRawTag(82);
                output.WriteString(RingPath);
            }
            if (Url.Length != 0) {
                output.WriteRawTag(90);
                output.WriteString(Url);
            }
            if (Name.Length != 0) {
                output.WriteRawTag(98);
                output.WriteString(Name);
            }
            if (DeviceName.Length != 0) {
                output.WriteRawTag(106);
                output.WriteString(DeviceName);
            }
            if (MulticastAddress.Length != 0) {
                output.WriteRawTag(114);
                output.WriteString(MulticastAddress);
            }
            if (Port != 0) {
                output.WriteRawTag(120);
                output.WriteInt32(Port);
            }
            if (Channels != 0) {
                // From field 16 onward the tag no longer fits one varint byte: 16 << 3 = 128 is
                // written as the bytes 128, 1.
                output.WriteRawTag(128, 1);
                output.WriteInt32(Channels);
            }
            if (SampleRate != 0) {
                output.WriteRawTag(136, 1);
                output.WriteInt32(SampleRate);
            }
            if (Listen != false) {
                output.WriteRawTag(144, 1);
                output.WriteBool(Listen);
            }
            // Written whenever it is present, even when false, unlike Listen, which is skipped
            // when false.
            if (HasScaleVideo) {
                output.WriteRawTag(152, 1);
                output.WriteBool(ScaleVideo);
            }
            if (RoomName.Length != 0) {
                output.WriteRawTag(162, 1);
                output.WriteString(RoomName);
            }
            if (RtcUrl.Length != 0) {
                output.WriteRawTag(170, 1);
                output.WriteString(RtcUrl);
            }
            if (RtcToken.Length != 0) {
                output.WriteRawTag(178, 1);
                output.WriteString(RtcToken);
            }
            if (ShowserverSourceId.Length != 0) {
                output.WriteRawTag(186, 1);
                output.WriteString(ShowserverSourceId);
            }
            if (Identity.Length != 0) {
                output.WriteRawTag(194, 1);
                output.WriteString(Identity);
            }
            if (Username.Length != 0) {
                output.WriteRawTag(202, 1);
                output.WriteString(Username);
            }
            if (Password.Length != 0) {
                output.WriteRawTag(210, 1);
                output.WriteString(Password);
            }
            if (InteractiveId.Length != 0) {
                output.WriteRawTag(218, 1);
                output.WriteString(InteractiveId);
            }
            if (SurfaceId.Length != 0) {
                output.WriteRawTag(226, 1);
                output.WriteString(SurfaceId);
            }
            if (HasEnabled) {
                // 232 is field 29, varint: 29 << 3 = 232, sent as 232, 1.
                output.WriteRawTag(232, 1);
                output.WriteBool(Enabled);
            }
            // Unknown fields are written back last, so data from newer senders survives a round
            // trip through this node.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            // Each 1 or 2 is the tag length: one byte for fields 1 to 15 and two for 16 to 29.
            // These counts must agree with the tags written in InternalWriteTo.
            if (Id.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
            if (Kind.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Kind);
            if (Label.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Label);
            if (GeneratorId.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(GeneratorId);
            if (Width != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Width);
            if (Height != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Height);
            if (Fps != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Fps);
            if (PatternKind.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(PatternKind);
            if (FrequencyHz != 0F) size += 1 + 4;
            if (RingPath.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(RingPath);
            if (Url.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Url);
            if (Name.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
            if (DeviceName.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceName);
            if (MulticastAddress.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(MulticastAddress);
            if (Port != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Port);
            if (Channels != 0) size += 2 + pb::CodedOutputStream.ComputeInt32Size(Channels);
            if (SampleRate != 0) size += 2 + pb::CodedOutputStream.ComputeInt32Size(SampleRate);
            // A bool always takes one varint byte after its two-byte tag.
            if (Listen != false) size += 2 + 1;
            if (HasScaleVideo) size += 2 + 1;
            if (RoomName.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(RoomName);
            if (RtcUrl.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(RtcUrl);
            if (RtcToken.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(RtcToken);
            if (ShowserverSourceId.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(ShowserverSourceId);
            if (Identity.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(Identity);
            if (Username.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(Username);
            if (Password.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(Password);
            if (InteractiveId.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(InteractiveId);
            if (SurfaceId.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(SurfaceId);
            if (HasEnabled) size += 2 + 1;
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(SourceConfig other) {
            // Merging null is a no-op rather than an error.
            if (other == null) {
                return;
            }
            // Empty or zero values in other never overwrite what is here, so a merge can set plain
            // scalar fields but never clear them.
            if (other.Id.Length != 0) Id = other.Id;
            if (other.Kind.Length != 0) Kind = other.Kind;
            if (other.Label.Length != 0) Label = other.Label;
            if (other.GeneratorId.Length != 0) GeneratorId = other.GeneratorId;
            if (other.Width != 0) Width = other.Width;
            if (other.Height != 0) Height = other.Height;
            if (other.Fps != 0) Fps = other.Fps;
            if (other.PatternKind.Length != 0) PatternKind = other.PatternKind;
            if (other.FrequencyHz != 0F) FrequencyHz = other.FrequencyHz;
            if (other.RingPath.Length != 0) RingPath = other.RingPath;
            if (other.Url.Length != 0) Url = other.Url;
            if (other.Name.Length != 0) Name = other.Name;
            if (other.DeviceName.Length != 0) DeviceName = other.DeviceName;
            if (other.MulticastAddress.Length != 0) MulticastAddress = other.MulticastAddress;
            if (other.Port != 0) Port = other.Port;
            if (other.Channels != 0) Channels = other.Channels;
            if (other.SampleRate != 0) SampleRate = other.SampleRate;
            if (other.Listen != false) Listen = other.Listen;
            // Presence-tracked bools are copied whenever other has them set, so an explicit false
            // does override.
            if (other.HasScaleVideo) ScaleVideo = other.ScaleVideo;
            if (other.RoomName.Length != 0) RoomName = other.RoomName;
            if (other.RtcUrl.Length != 0) RtcUrl = other.RtcUrl;
            if (other.RtcToken.Length != 0) RtcToken = other.RtcToken;
            if (other.ShowserverSourceId.Length != 0) ShowserverSourceId = other.ShowserverSourceId;
            if (other.Identity.Length != 0) Identity = other.Identity;
            if (other.Username.Length != 0) Username = other.Username;
            if (other.Password.Length != 0) Password = other.Password;
            if (other.InteractiveId.Length != 0) InteractiveId = other.InteractiveId;
            if (other.SurfaceId.Length != 0) SurfaceId = other.SurfaceId;
            if (other.HasEnabled) Enabled = other.Enabled;
            // Unknown fields from both messages are combined rather than replaced.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // A zero tag marks the end of input.
            while ((tag = input.ReadTag()) != 0) {
                // Wire type 4 ends a group; returning here hands control back to the enclosing
                // parser when this message is read as a group.
                if ((tag & 7) == 4) {
                    return;
                }
                switch (tag) {
                    default:
                        // Unrecognised tags, including a known field number sent with an
                        // unexpected wire type, are kept as unknown fields instead of failing the
                        // parse.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    // When a field repeats in the stream, the last occurrence wins, since each
                    // case simply assigns.
                    case 10: Id = input.ReadString(); break;
                    case 18: Kind = input.ReadString(); break;
                    case 26: Label = input.ReadString(); break;
                    case 34: GeneratorId = input.ReadString(); break;
                    case 40: Width = input.ReadInt32(); break;
                    case 48: Height = input.ReadInt32(); break;
                    case 56: Fps = input.ReadInt32(); break;
                    case 66: PatternKind = input.ReadString(); break;
                    case 77: FrequencyHz = input.ReadFloat(); break;
                    case 82: RingPath = input.ReadString(); break;
                    case 90: Url = input.ReadString(); break;
                    case 98: Name = input.ReadString(); break;
                    case 106: DeviceName = input.ReadString(); break;
                    case 114: MulticastAddress = input.ReadString(); break;
                    case 120: Port = input.ReadInt32(); break;
                    // Tags 128 and above appear here as the decoded uint value, not as the two
                    // wire bytes used when writing.
                    case 128: Channels = input.ReadInt32(); break;
                    case 136: SampleRate = input.ReadInt32(); break;
                    case 144: Listen = input.ReadBool(); break;
                    // Reading goes through the setter, so even a false on the wire marks
                    // ScaleVideo present.
                    case 152: ScaleVideo = input.ReadBool(); break;
                    case 162: RoomName = input.ReadString(); break;
                    case 170: RtcUrl = input.ReadString(); break;
                    case 178: RtcToken = input.ReadString(); break;
                    case 186: ShowserverSourceId = input.ReadString(); break;
                    case 194: Identity = input.ReadString(); break;
                    case 202: Username = input.ReadString(); break;
                    case 210: Password = input.ReadString(); break;
                    case 218: InteractiveId = input.ReadString(); break;
                    case 226: SurfaceId = input.ReadString(); break;
                    case 232: Enabled = input.ReadBool(); break;
                }
            }
        }
    }
}
