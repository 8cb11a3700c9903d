/*
 * Holds one frame's ride command as an immutable value: the facing direction, the movement-key
 * axes, a RideSpeed level, back and cruising flags, and a reason text. The constructor stores its
 * arguments without clamping or normalising them, and each property returns its stored field
 * unchanged. As a record struct, two commands compare equal only when all eight fields match
 * exactly.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// One frame's command to the mount: where it faces, how the movement
    /// keys move it, its speed level, whether it backs up or cruises, and why.
    /// </summary>
    internal readonly record struct RideCommand
    {
        /// <summary>
        /// Face and move are X and Z pairs on Unity's horizontal plane, printed as such pairs by
        /// ToString.
        /// </summary>
        readonly float faceX;
        readonly float faceZ;
        readonly float moveX;
        readonly float moveZ;
        readonly RideSpeed speed;
        readonly bool back;
        readonly bool cruising;
        readonly string reason;

        internal RideCommand(float faceX, float faceZ, float moveX, float moveZ, RideSpeed speed, bool back, bool cruising, string reason)
       
        {
            this.faceX = faceX;
            this.faceZ = faceZ;
            this.moveX = moveX;
            this.moveZ = moveZ;
            this.speed = speed;
            this.back = back;
            this.cruising = cruising;
            this.reason = reason;

            // Constructor logs are sampled through Core.RuleLog.Due under one shared key.
            if (Core.RuleLog.Due($"{nameof(RideCommand)}.ctor", 2d))
                Core.RuleLog.Verbose($"RideCommand: faceX={faceX}, faceZ={faceZ}, moveX={moveX}, moveZ={moveZ}, speed={speed}, "
                    + $"back={back}, cruising={cruising}, reason={reason} (one sample every 2 s)");
        }

        internal float FaceX
        {
            get
            {
                return faceX;
            }
        }

        internal float FaceZ
        {
            get
            {
                return faceZ;
            }
        }

        internal float MoveX
        {
            get
            {
                return moveX;
            }
        }

        internal float MoveZ
        {
            get
            {
                return moveZ;
            }
        }

        internal RideSpeed Speed
        {
            get
            {
                return speed;
            }
        }

        internal bool Back
        {
            get
            {
                return back;
            }
        }

        internal bool Cruising
        {
            get
            {
                return cruising;
            }
        }

        internal string Reason
        {
            get
            {
                return reason;
            }
        }

        public override string ToString()
        {
            // The reason leads the line and each float shows at most two decimals, so 0.7071
            // prints as 0.71 and 1 prints as 1.
            string description = $"{Reason}: speed={Speed} back={Back} face=({FaceX:0.##},{FaceZ:0.##}) move=({MoveX:0.##},{MoveZ:0.##}) "
                + $"cruising={Cruising}";

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(RideCommand)}.{nameof(ToString)}", 2d, $"{nameof(RideCommand)}.{nameof(ToString)}: {description}");

            return description;
        }
    }
}
