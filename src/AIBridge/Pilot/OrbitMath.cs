using System;
using UnityEngine;

namespace AIBridge.Pilot
{
	/// <summary>
	/// Pure orbital geometry, kept free of force application so the reference frames are easy to check in
	/// isolation. KSP's orbit vectors have Y and Z swapped relative to world space, so they are swizzled
	/// with .xzy before anything derived from them is used.
	/// </summary>
	public static class OrbitMath
	{
		/// <summary>Current orbital velocity and position of a vessel/body at an arbitrary time.</summary>
		public static Vector3d Velocity(Orbit o, double ut) { return o.getOrbitalVelocityAtUT(ut).xzy; }
		public static Vector3d Position(Orbit o, double ut) { return o.getRelativePositionAtUT(ut).xzy; }

		public static Vector3d Prograde(Orbit o, double ut) { return Velocity(o, ut).normalized; }
		public static Vector3d Up(Orbit o, double ut) { return Position(o, ut).normalized; }

		/// <summary>Outward radial direction, perpendicular to the velocity.</summary>
		public static Vector3d RadialOut(Orbit o, double ut)
		{
			return Vector3d.Exclude(Prograde(o, ut), Up(o, ut)).normalized;
		}

		/// <summary>Horizontal direction in the orbital plane, perpendicular to the radius.</summary>
		public static Vector3d Horizontal(Orbit o, double ut)
		{
			return Vector3d.Exclude(Up(o, ut), Prograde(o, ut)).normalized;
		}

		/// <summary>Orbit normal, the direction a node's normal component points along.</summary>
		public static Vector3d Normal(Orbit o)
		{
			Vector3d n = o.GetOrbitNormal();
			n = n.xzy;
			return n.normalized;
		}

		/// <summary>World-frame delta-v expressed as radial / normal / prograde components.</summary>
		public static Vector3d ToNode(Orbit o, double ut, Vector3d worldDv)
		{
			return new Vector3d(Vector3d.Dot(RadialOut(o, ut), worldDv),
				Vector3d.Dot(Normal(o), worldDv),
				Vector3d.Dot(Prograde(o, ut), worldDv));
		}

		public static double Radius(Orbit o, double ut) { return Position(o, ut).magnitude; }

		/// <summary>Circular speed at a radius around a body.</summary>
		public static double CircularSpeed(CelestialBody body, double radius)
		{
			return Math.Sqrt(body.gravParameter / radius);
		}

		/// <summary>Speed on an orbit of the given semi-major axis at the given radius (vis-viva equation).</summary>
		public static double SpeedAt(CelestialBody body, double radius, double sma)
		{
			// Beyond apoapsis, 2/r - 1/a goes negative; the clamp yields 0 instead of NaN.
			return Math.Sqrt(Math.Max(0d, body.gravParameter * (2d / radius - 1d / sma)));
		}

		/// <summary>Delta-v needed to make the current orbit circular, applied horizontally at the given time.</summary>
		public static Vector3d CircularizeDv(Orbit o, double ut)
		{
			double r = Radius(o, ut);
			return CircularSpeed(o.referenceBody, r) * Horizontal(o, ut) - Velocity(o, ut);
		}

		/// <summary>Delta-v needed to set the opposite apsis to a target radius, applied horizontally.</summary>
		public static Vector3d ChangeApsisDv(Orbit o, double ut, double newApsisRadius)
		{
			double r = Radius(o, ut);
			// The current radius becomes one apsis, so sma is the mean of the two. E.g. r = 700
			// km, target 900 km gives sma 800 km.
			double sma = (r + newApsisRadius) / 2d;
			double v = SpeedAt(o.referenceBody, r, sma);
			return v * Horizontal(o, ut) - Velocity(o, ut);
		}

		/// <summary>Next apoapsis time of a (possibly hyperbolic) orbit, or NaN if it never has one.</summary>
		public static double NextApoapsisUT(Orbit o, double ut)
		{
			return o.eccentricity < 1d ? o.GetNextApoapsisTime(ut) : double.NaN;
		}

		public static double NextPeriapsisUT(Orbit o, double ut) { return o.GetNextPeriapsisTime(ut); }

		/// <summary>Angle in degrees between two orbital planes.</summary>
		public static double RelativeInclination(Orbit a, Orbit b)
		{
			// Both normals share the same unswizzled frame, so the angle between them matches the
			// world-frame angle.
			return Vector3d.Angle(a.GetOrbitNormal(), b.GetOrbitNormal());
		}

		public static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }

		/// <summary>
		/// Distance of closest approach between two orbits over a time span, found by a coarse scan refined
		/// with a ternary search. The span must be finite, so it is capped by the caller.
		/// </summary>
		public static double ClosestApproach(Orbit a, Orbit b, double fromUT, double span, out double atUT)
		{
			atUT = fromUT;
			// A zero, negative or non-finite span cannot be sampled, so the separation at fromUT
			// is returned with atUT left at fromUT.
			if (span <= 0d || double.IsNaN(span) || double.IsInfinity(span))
				return (a.getRelativePositionAtUT(fromUT) - b.getRelativePositionAtUT(fromUT)).magnitude;

			const int steps = 180;
			double best = double.MaxValue;
			for (int i = 0; i <= steps; i++)
			{
				double t = fromUT + span * i / steps;
				// Squared distance keeps the ordering and avoids a square root per sample; the
				// true distance is taken only once, at the end.
				double d2 = (a.getRelativePositionAtUT(t) - b.getRelativePositionAtUT(t)).sqrMagnitude;
				if (d2 < best) { best = d2; atUT = t; }
			}

			// Refine only within one scan step either side of the best sample, clamped to the
			// span. E.g. span 3600 s gives 20 s steps and at most a 40 s window; 36 ternary passes
			// shrink it by (2/3)^36, about 5e-7, to roughly 2e-5 s. This assumes a single minimum
			// inside that window.
			double lo = Math.Max(fromUT, atUT - span / steps), hi = Math.Min(fromUT + span, atUT + span / steps);
			for (int i = 0; i < 36; i++)
			{
				double m1 = lo + (hi - lo) / 3d, m2 = hi - (hi - lo) / 3d;
				double f1 = (a.getRelativePositionAtUT(m1) - b.getRelativePositionAtUT(m1)).sqrMagnitude;
				double f2 = (a.getRelativePositionAtUT(m2) - b.getRelativePositionAtUT(m2)).sqrMagnitude;
				if (f1 < f2) hi = m2; else lo = m1;
			}
			atUT = (lo + hi) / 2d;
			return (a.getRelativePositionAtUT(atUT) - b.getRelativePositionAtUT(atUT)).magnitude;
		}

		/// <summary>Spherical interpolation of a direction between two unit vectors.</summary>
		public static Vector3d Slerp(Vector3d from, Vector3d to, double t)
		{
			from = from.normalized; to = to.normalized;
			// Rounding can push the dot product of unit vectors just past ±1, where Acos returns
			// NaN.
			double omega = Math.Acos(Clamp(Vector3d.Dot(from, to), -1d, 1d));
			// Nearly parallel inputs would divide by sin(omega) near zero.
			if (omega < 1e-6) return to;
			double so = Math.Sin(omega);
			return (from * (Math.Sin((1d - t) * omega) / so) + to * (Math.Sin(t * omega) / so)).normalized;
		}
	}
}
