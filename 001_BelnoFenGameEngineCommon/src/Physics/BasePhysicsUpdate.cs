/*
 * Base for one physics update record: an ID, an object type and physics data that subclasses set
 * and serialize into a BytesList through Write.
 */
namespace BelnoFen.GameEngine.Common.Physics
{
    using BelnoFen.GameEngine.Common.DataStructures;

    public abstract class BasePhysicsUpdate<TGameObjectType, TPhysicsData>
    {
        public uint ID { get; protected set; }

        public TGameObjectType ObjectType { get; protected set; }

        public TPhysicsData PhysicsData { get; protected set; }

        public abstract void Write(BytesList data);
    }
}
