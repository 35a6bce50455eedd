/*
 * Bundles a scalar and three vectors into one value that can be summed and scaled, so states can
 * be combined linearly. Both operators work on each of the four parts separately and build a new
 * instance, leaving their operands unchanged.
 */
using Hi.Geom;
using System.Numerics;
namespace Hi.Internal;

internal class VectorTripleState : IAdditionOperators<VectorTripleState, VectorTripleState, VectorTripleState>, IMultiplyOperators<VectorTripleState, double, VectorTripleState> {
    private double scalar;
    private vec3d_t first;
    private vec3d_t second;
    private vec3d_t third;

    /// <summary>
    /// Copies the four parts of another state through the property setters.
    /// </summary>
    public VectorTripleState(VectorTripleState other) {
        Scalar = other.Scalar;
        First = other.First;
        Second = other.Second;
        Third = other.Third;
    }
    public VectorTripleState(double scalar, vec3d_t first, vec3d_t second, vec3d_t third) {
        Scalar = scalar;
        First = first;
        Second = second;
        Third = third;
    }
    public double Scalar {
        get { return scalar; }
        set { scalar = value; }
    }
    public vec3d_t First {
        get { return first; }
        set { first = value; }
    }
    public vec3d_t Second {
        get { return second; }
        set { second = value; }
    }
    public vec3d_t Third {
        get { return third; }
        set { third = value; }
    }
    /// <summary>
    /// Adds the two states part by part; for example (1,a,b,c) + (2,d,e,f) gives (3,a+d,b+e,c+f).
    /// </summary>
    public static VectorTripleState operator +(VectorTripleState left, VectorTripleState right) {
        return new VectorTripleState(left.Scalar + right.Scalar, left.First + right.First, left.Second + right.Second, left.Third + right.Third);
    }
    /// <summary>
    /// Multiplies every part by the same factor, so a state times 0.5 halves the scalar and each
    /// vector.
    /// </summary>
    public static VectorTripleState operator *(VectorTripleState state, double factor) {
        return new VectorTripleState(state.Scalar * factor, state.First * factor, state.Second * factor, state.Third * factor);
    }
}
