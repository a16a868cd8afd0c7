/*
 * Option sets for runtime gizmos: the active axis, move/rotate/scale mode, global or local space,
 * pivot or center origin, and scale anchoring.
 */
namespace RuntimeGizmos
{
    public enum Axis
    {
        None,
        X,
        Y,
        Z,
        Any
    }

    public enum CenterType
    {
        All,
        Solo
    }

    public enum ScaleType
    {
        FromPoint,
        FromPointOffset
    }

    public enum TransformPivot
    {
        Pivot,
        Center
    }

    public enum TransformSpace
    {
        Global,
        Local
    }

    public enum TransformType
    {
        Move,
        Rotate,
        Scale,
        All
    }
}
