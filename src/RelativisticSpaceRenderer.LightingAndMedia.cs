/*
 * Builds and fills a vessel-lighting uniform buffer whose sun, planet-fill and eclipse data are
 * moved to where a moving observer would see them. It also installs Harmony patches so the game's
 * ocean, atmosphere, cloud and sunbloom passes use apparent rather than rest-frame positions.
 * TryFillLightingFrame takes an observer snapshot, hands copies of its lighting and celestial
 * blocks to TryAberrateLighting, and uploads them through VesselLightingUbo only when the
 * transform reports success. Eclipse verdicts are measured at rest by EvaluateRestEclipseFactor
 * and re-encoded by TryEncodeEclipseOccluder as occluder spheres around the apparent sun, chosen
 * so an equal-disk overlap reproduces the rest factor. Static fields shared across the class carry
 * status strings, installed and failed flags, the last sun Doppler factor and the beta override.
 */
using Brutal.Numerics;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA;
using KSA.Atmosphere.Rendering;
using KSA.Rendering.Water.Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace KSARS.Visuals
{
    internal static partial class RelativisticSpaceRenderer
    {
        /// <summary>
        /// Allocates the per-frame lighting buffers against the game's global descriptor set
        /// layout, one slot per frame in flight, tied to the main viewport's shader slot. It
        /// returns false without throwing: when the renderer is not ready it only updates the
        /// status so a later call can retry. When construction throws it sets s_lightingFailed as
        /// well, and the out value is null on every false return.
        /// </summary>
        private static bool TryCreateLightingResources(
            IViewport main,
            [NotNullWhen(true)] out VesselLightingUbo resources)
        {
            resources = null;
            Renderer? renderer = Program.GetRenderer();
            DescriptorSetLayoutEx? layout = GlobalShaderBindings.DescriptorSetLayout;
            // A MaxFramesInFlight of zero or less would leave no per-frame slots, so it is treated
            // the same as a missing renderer.
            if (renderer == null || layout == null || layout.IsNull() || renderer.MaxFramesInFlight <= 0)
            {
                s_lightingStatus = "vessel lighting probe waiting: renderer or global descriptor layout unavailable; native vessel lighting retained";
                return false;
            }

            try
            {
                resources = new VesselLightingUbo(
                    renderer,
                    layout,
                    renderer.MaxFramesInFlight,
                    main.ShaderSlot);
                Console.WriteLine("KSARS: vessel lighting probe resources allocated against the global descriptor layout");
                return true;
            }
            catch (Exception exception)
            {
                // Unlike the waiting case above, a construction fault marks the probe as failed
                // rather than leaving it to retry.
                s_lightingFailed = true;
                s_lightingStatus = "vessel lighting probe resource fault (" + exception.GetType().Name + ": " +
                    exception.Message + "); native vessel lighting retained";
                Console.WriteLine("KSARS: " + s_lightingStatus);
                return false;
            }
        }

        /// <summary>
        /// Produces one frame's owned lighting upload for the main viewport. It returns false,
        /// leaving the game's own lighting in place, when the snapshot belongs to another viewport,
        /// when the observer is at rest, or when the aberration fails. Only a true return has
        /// written to the buffer slot for the given frame.
        /// </summary>
        private static bool TryFillLightingFrame(VesselLightingUbo resources, IViewport main, int frame)
        {
            // The snapshot must come from the same viewport object the buffers were built for; a
            // capture taken for another viewport is treated as unavailable.
            if (!TryCaptureEffectiveObserver(
                    out ObserverSnapshot? snapshot,
                    out PresentationVelocity observer) ||
                snapshot == null || !ReferenceEquals(snapshot.MainViewport, main))
            {
                s_lightingStatus = "vessel lighting probe waiting: observer capture unavailable; native vessel lighting retained";
                return false;
            }

            // A Q of exactly 1.0 is the at-rest case named in the status text. Nothing would
            // change, so the upload is skipped.
            if (observer.Q == 1.0)
            {
                s_lightingStatus = "vessel lighting probe idle: observer at rest; owned copy identical, native vessel lighting retained";
                return false;
            }

            // Lighting and celestial data are transformed as copies; nothing is
            // written unless the whole transform succeeds.
            UboLightingData lighting = snapshot.LightingData;
            UboCelestialData celestial = snapshot.CelestialData;
            if (!TryAberrateLighting(snapshot.MainCamera, snapshot.FollowedVehicle, ref lighting, ref celestial, in observer))
            {
                s_lightingStatus = "vessel lighting probe idle: aberration transform failed this frame; native vessel lighting retained";
                return false;
            }

            // Camera and vessel blocks are passed through unchanged; only lighting and celestial
            // data are aberrated.
            UboCameraData camera = snapshot.CameraData;
            UboVesselData vessel = snapshot.VesselData;
            // WriteFrame gets all four blocks together, so the slot for this frame is filled in a
            // single call after the transform succeeded.
            resources.WriteFrame(frame, in camera, in lighting, in celestial, in vessel);
            s_lightingPresented++;
            // Beta is the observer speed as a fraction of light speed; for example, a speed of 0.1
            // c reports beta=0.1.
            double beta = observer.Speed / PhysicsConstants.SpeedOfLight;
            s_lightingStatus =
                $"vessel lighting probe presented: aberrated sun + planet fill bound, sun + fill colors Doppler-shifted (D={s_lastSunDoppler:G4}, gainCap={SunSpectrumScale.MaxGain:G3}); " +
                $"rest-frame eclipse verdicts encoded into occluder records; beta={beta:G6} q={observer.Q:G6} frame={frame} fills={s_lightingPresented}; planets/terrain/prepass/shadows native" +
                (s_betaOverrideEnabled ? $"; OBSERVER OVERRIDE beta={s_betaOverride:G12}" : "");
            return true;
        }

        /// <summary>
        /// Moves the sun and planet fill to their aberrated directions as seen from the followed
        /// vehicle, keeping each one's distance, and scales their colors by the Doppler gain. It
        /// then rewrites up to 24 celestial body records as eclipse occluders. Both structs are
        /// modified in place even when it later returns false. The caller must therefore discard
        /// them on false, which TryFillLightingFrame does by writing nothing.
        /// </summary>
        internal static bool TryAberrateLighting(
            Camera camera,
            Vehicle vehicle,
            ref UboLightingData lighting,
            ref UboCelestialData celestial,
            in PresentationVelocity observer)
        {
            // The eye is the vehicle position in the camera's ego frame. Every other vector here
            // is taken relative to it, so the aberration is centred on the vehicle rather than the
            // camera.
            double3 vehiclePosition = camera.GetPositionEgo(vehicle);
            float3 eye = new float3((float)vehiclePosition.X, (float)vehiclePosition.Y, (float)vehiclePosition.Z);
            if (!float.IsFinite(eye.X) || !float.IsFinite(eye.Y) || !float.IsFinite(eye.Z))
            {
                return false;
            }

            // toSun stays the rest-frame vector; it is reused below for the rest eclipse test.
            OpticalVector toSun = new OpticalVector(
                lighting.SunPositionRadius.X - eye.X,
                lighting.SunPositionRadius.Y - eye.Y,
                lighting.SunPositionRadius.Z - eye.Z);
            double sunDistance = Math.Sqrt(toSun.LengthSquared());
            double sunRadius = lighting.SunPositionRadius.W;
            // Any failure to transform the sun aborts the whole frame, because every later step
            // depends on the apparent sun.
            if (!RelativisticOptics.TryForward(toSun, in observer, out OpticalRay sunRay))
            {
                return false;
            }

            // The apparent sun sits at the rest distance along the aberrated direction. For
            // example, a sun 1.5e11 units away stays 1.5e11 units away, only rotated.
            double sunX = eye.X + sunRay.Direction.X * sunDistance;
            double sunY = eye.Y + sunRay.Direction.Y * sunDistance;
            double sunZ = eye.Z + sunRay.Direction.Z * sunDistance;
            if (!double.IsFinite(sunX) || !double.IsFinite(sunY) || !double.IsFinite(sunZ))
            {
                return false;
            }

            // W holds the sun radius and is carried over unchanged; only the position moves.
            float4 apparentSun = new float4((float)sunX, (float)sunY, (float)sunZ, lighting.SunPositionRadius.W);
            lighting.SunPositionRadius = apparentSun;
            s_lastSunDoppler = sunRay.DopplerFactor;
            // When the spectrum scale declines, the colors keep their game values while the
            // position is still aberrated. The occlusion color takes the same per-channel gains as
            // the sun color.
            if (SunSpectrumScale.Try(lighting.SunColor.X, lighting.SunColor.Y, lighting.SunColor.Z,
                    sunRay.DopplerFactor, out double sunGainR, out double sunGainG, out double sunGainB))
            {
                lighting.SunColor = new float4(
                    lighting.SunColor.X * (float)sunGainR,
                    lighting.SunColor.Y * (float)sunGainG,
                    lighting.SunColor.Z * (float)sunGainB,
                    lighting.SunColor.W);
                lighting.OcclusionColor = new float4(
                    lighting.OcclusionColor.X * (float)sunGainR,
                    lighting.OcclusionColor.Y * (float)sunGainG,
                    lighting.OcclusionColor.Z * (float)sunGainB,
                    lighting.OcclusionColor.W);
            }

            // The planet fill is optional: a failed transform keeps its game values.
            OpticalVector toPlanet = new OpticalVector(
                lighting.PlanetPosition.X - eye.X,
                lighting.PlanetPosition.Y - eye.Y,
                lighting.PlanetPosition.Z - eye.Z);
            // If the planet direction cannot be transformed, both its position and its color keep
            // their game values. The position and the color are also updated independently of each
            // other.
            if (RelativisticOptics.TryForward(toPlanet, in observer, out OpticalRay planetRay))
            {
                // As with the sun, the planet keeps its rest distance and only changes direction.
                double planetDistance = Math.Sqrt(toPlanet.LengthSquared());
                double planetX = eye.X + planetRay.Direction.X * planetDistance;
                double planetY = eye.Y + planetRay.Direction.Y * planetDistance;
                double planetZ = eye.Z + planetRay.Direction.Z * planetDistance;
                if (double.IsFinite(planetX) && double.IsFinite(planetY) && double.IsFinite(planetZ))
                {
                    lighting.PlanetPosition = new float4((float)planetX, (float)planetY, (float)planetZ, lighting.PlanetPosition.W);
                }

                if (SunSpectrumScale.Try(lighting.PlanetColor.X, lighting.PlanetColor.Y, lighting.PlanetColor.Z,
                        planetRay.DopplerFactor, out double planetGainR, out double planetGainG, out double planetGainB))
                {
                    lighting.PlanetColor = new float4(
                        lighting.PlanetColor.X * (float)planetGainR,
                        lighting.PlanetColor.Y * (float)planetGainG,
                        lighting.PlanetColor.Z * (float)planetGainB,
                        lighting.PlanetColor.W);
                    // The nearest-celestial color takes the planet's gains, so the fill and that
                    // tint stay consistent.
                    lighting.NearestCelestialColor = new float3(
                        lighting.NearestCelestialColor.X * (float)planetGainR,
                        lighting.NearestCelestialColor.Y * (float)planetGainG,
                        lighting.NearestCelestialColor.Z * (float)planetGainB);
                }
            }

            // The distance is recomputed from the float-rounded apparent sun, so it can differ
            // slightly from sunDistance. The occluders are sized against this stored position.
            OpticalVector toApparentSun = new OpticalVector(apparentSun.X - eye.X, apparentSun.Y - eye.Y, apparentSun.Z - eye.Z);
            double apparentSunDistance = Math.Sqrt(toApparentSun.LengthSquared());
            // The distance checks come after the sun and planet have been rewritten. A false
            // return here still leaves the caller with modified copies, which it discards.
            if (!double.IsFinite(sunDistance) || !(sunDistance > 0.0) ||
                !double.IsFinite(apparentSunDistance) || !(apparentSunDistance > 0.0))
            {
                return false;
            }

            OpticalVector apparentSunDirection = toApparentSun / apparentSunDistance;
            // The angular radius is the half-angle of the apparent disk, asin(R/d). The clamp
            // keeps Asin defined when the radius exceeds the distance, giving at most pi/2.
            double sunAngularRadius = Math.Asin(Math.Clamp(sunRadius / apparentSunDistance, -1.0, 1.0));

            // Eclipse verdicts are taken in the rest frame and re-encoded as
            // occluders relative to the apparent sun.
            int bodyCount = Math.Min(Math.Max(celestial.BodyCount, 0), 24);
            // The body count is clamped to 0..24, so a negative or oversized count never reads
            // past that many records.
            for (int index = 0; index < bodyCount; index++)
            {
                CelestialBody body = celestial.Bodies[index];
                OpticalVector toBody = new OpticalVector(
                    body.Position.X - eye.X,
                    body.Position.Y - eye.Y,
                    body.Position.Z - eye.Z);
                // The shadow amount is measured with rest-frame vectors (toBody against toSun), so
                // aberration does not change whether or how much a body eclipses the sun.
                double factor = EvaluateRestEclipseFactor(in toBody, body.Radius, in toSun, sunRadius, out double penumbraT);
                // The body's aberrated direction steers which side of the apparent sun its
                // occluder sits on; if it cannot be transformed, the apparent sun direction is the
                // fallback.
                OpticalVector preferredDirection = apparentSunDirection;
                if (RelativisticOptics.TryForward(toBody, in observer, out OpticalRay bodyRay))
                {
                    preferredDirection = bodyRay.Direction;
                }

                // A body whose record cannot be encoded keeps its original position and radius.
                if (TryEncodeEclipseOccluder(
                        factor,
                        penumbraT,
                        in apparentSunDirection,
                        apparentSunDistance,
                        sunAngularRadius,
                        in preferredDirection,
                        body.Radius,
                        out OpticalVector offset,
                        out double radius))
                {
                    // The encoder returns an offset from the eye, so the stored position is eye
                    // plus offset, with the encoded radius replacing the rest radius.
                    celestial.Bodies[index] = new CelestialBody(
                        new float3(eye.X + (float)offset.X, eye.Y + (float)offset.Y, eye.Z + (float)offset.Z),
                        (float)radius);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the lit fraction of the sun seen from the eye past one body: 1 when unshadowed,
        /// 0 when fully covered, and an eased value in between. Bodies within 1e-3 of the eye
        /// (squared distance 1e-6) and bodies at or beyond the sun's distance never shadow.
        /// penumbraT is the fraction the encoder uses to place an equal-size occluder. It is 0
        /// whenever the result is 1 or 0.
        /// </summary>
        internal static double EvaluateRestEclipseFactor(
            in OpticalVector toBody,
            double bodyRadius,
            in OpticalVector toSun,
            double sunRadius,
            out double penumbraT)
        {
            penumbraT = 0.0;
            double bodyDistanceSquared = toBody.LengthSquared();
            double sunDistanceSquared = toSun.LengthSquared();
            if (!double.IsFinite(bodyDistanceSquared) || !double.IsFinite(sunDistanceSquared) ||
                bodyDistanceSquared <= 1.0e-6 || bodyDistanceSquared >= sunDistanceSquared)
            {
                return 1.0;
            }

            // The inverse distances are reused both for the angular radii and for normalizing the
            // dot product.
            double inverseBodyDistance = 1.0 / Math.Sqrt(bodyDistanceSquared);
            double inverseSunDistance = 1.0 / Math.Sqrt(sunDistanceSquared);
            // The body radius is shrunk by 0.999 before taking its angle. The encoder divides its
            // radii by 0.999 to cancel this.
            double bodyAngle = Math.Asin(Math.Clamp(bodyRadius * 0.999 * inverseBodyDistance, -1.0, 1.0));
            double sunAngle = Math.Asin(Math.Clamp(sunRadius * inverseSunDistance, -1.0, 1.0));
            double outerLimit = bodyAngle + sunAngle;
            // outerLimit is the separation at which the disks just touch; innerLimit is where one
            // disk lies wholly inside the other.
            double innerLimit = Math.Abs(bodyAngle - sunAngle);
            // Separation is the angle between the body and sun centres, from the normalized dot
            // product. It is clamped so rounding cannot push Acos outside its domain.
            double separation = Math.Acos(Math.Clamp(
                toBody.Dot(toSun) * inverseBodyDistance * inverseSunDistance, -1.0, 1.0));
            if (separation >= outerLimit)
            {
                return 1.0;
            }

            // At or below the difference of angular radii one disk lies wholly inside the other.
            // A body that covers the sun gives 0; one inside the sun's disk leaves the uncovered
            // share of the sun's area lit, and the penumbra eases up from that floor.
            double floor = bodyAngle < sunAngle ? 1.0 - bodyAngle * bodyAngle / (sunAngle * sunAngle) : 0.0;
            // When the body is at least as large as the sun (floor 0) and sits inside the inner
            // limit, the sun is fully hidden.
            if (separation <= innerLimit && floor <= 0.0)
            {
                return 0.0;
            }

            // The raw penumbra fraction runs from 0 at the inner limit to 1 at the outer limit.
            // For equal disks of radius a, inner is 0 and outer is 2a, so a separation of a gives
            // 0.5.
            penumbraT = Math.Clamp((separation - innerLimit) / (outerLimit - innerLimit), 0.0, 1.0);
            // This is the smoothstep 3t^2 - 2t^3; at t = 0.5 it gives 0.5, and at 0 and 1 it gives
            // 0 and 1.
            double eased = penumbraT * penumbraT * (3.0 - 2.0 * penumbraT);
            // With no floor, the eased value is the answer, and penumbraT stays the raw fraction
            // the encoder needs.
            if (floor <= 0.0)
            {
                return eased;
            }

            // Above a floor, penumbraT becomes the eased fraction's inverse, so the equal-disk
            // occluder the encoder places reproduces the factor.
            double factor = floor + (1.0 - floor) * eased;
            // The expression 0.5 - sin(asin(1 - 2f) / 3) inverts the smoothstep. For example, a
            // body at half the sun's angle gives floor 0.75; fully inside the sun, eased is 0, so
            // f = 0.75 and penumbraT is about 0.674. Smoothstep of 0.674 gives 0.75 back.
            penumbraT = 0.5 - Math.Sin(Math.Asin(1.0 - 2.0 * factor) / 3.0);
            return factor;
        }

        /// <summary>
        /// Turns a factor and penumbra fraction into an occluder sphere, returned as an offset from
        /// the eye and a radius. With factor 1 it sits at twice the sun distance, which is farther
        /// than the sun. With factor 0 it sits on the sun line at half the distance, slightly
        /// larger than the disk. In the penumbra it is disk-sized and displaced sideways. On false
        /// the offset is zero and the radius is the rest radius.
        /// </summary>
        internal static bool TryEncodeEclipseOccluder(
            double factor,
            double penumbraT,
            in OpticalVector apparentSunDirection,
            double sunDistance,
            double sunAngularRadius,
            in OpticalVector preferredDirection,
            double restRadius,
            out OpticalVector offset,
            out double radius)
        {
            offset = OpticalVector.Zero;
            radius = restRadius;
            // The negated comparisons also reject NaN distances and angles, not just values of
            // zero or below.
            if (!IsFinite(in apparentSunDirection) || !(sunDistance > 0.0) || !(sunAngularRadius > 0.0) ||
                !double.IsFinite(factor) || !double.IsFinite(penumbraT) ||
                apparentSunDirection.LengthSquared() <= 0.0)
            {
                return false;
            }

            // Checked before the shadowed cases, so any factor of 1 or more is unshadowed whatever
            // the penumbraT.
            if (factor >= 1.0)
            {
                // Unshadowed: the occluder is placed beyond the sun.
                OpticalVector direction = preferredDirection;
                double lengthSquared = direction.LengthSquared();
                // A zero or non-finite preferred direction falls back to the apparent sun
                // direction, which the caller has already normalized.
                if (!IsFinite(in direction) || lengthSquared <= 0.0)
                {
                    direction = apparentSunDirection;
                }
                else
                {
                    direction /= Math.Sqrt(lengthSquared);
                }

                // The rest radius is kept here, so the record stays the body's real size, placed
                // on its apparent line but past the sun.
                offset = direction * (2.0 * sunDistance);
                return true;
            }

            // Half the sun distance keeps every shadowing occluder in front of the sun, where it
            // can cover it.
            double occluderDistance = 0.5 * sunDistance;
            if (factor <= 0.0)
            {
                // Full shadow: the occluder covers the apparent sun disk.
                offset = apparentSunDirection * occluderDistance;
                // This radius subtends 1.05 times the sun's angular radius once the 0.999 shrink
                // is reapplied. The 5% margin makes the disk fully covered.
                radius = occluderDistance * Math.Sin(1.05 * sunAngularRadius) / 0.999;
                return true;
            }

            // Penumbra: the occluder is offset from the sun centre by the
            // rest-frame penumbra fraction.
            double separation = 2.0 * Math.Clamp(penumbraT, 0.0, 1.0) * sunAngularRadius;
            // The sideways axis leans toward the body's apparent direction, so a partial shadow
            // falls on the side where the body appears.
            OpticalVector perpendicular = PerpendicularTowards(in apparentSunDirection, in preferredDirection);
            // The offset is rotated away from the sun axis by the separation angle, within the
            // plane of the axis and the perpendicular. Because the separation is 2·t·a, an
            // equal-disk test gives back t: at t = 0.5 the centres are one sun radius apart.
            offset = (apparentSunDirection * Math.Cos(separation) + perpendicular * Math.Sin(separation)) * occluderDistance;
            // The occluder subtends exactly the sun's angular radius after the 0.999 shrink. The
            // equal-disk case then has inner limit 0 and outer limit 2a, matching the separation
            // above.
            radius = occluderDistance * Math.Sin(sunAngularRadius) / 0.999;
            return true;
        }

        /// <summary>
        /// Returns a unit vector perpendicular to the axis, pointing toward the preferred
        /// direction. It assumes the axis is unit length, as both callers pass a normalized sun
        /// direction.
        /// </summary>
        private static OpticalVector PerpendicularTowards(in OpticalVector axis, in OpticalVector preferredDirection)
        {
            // Removes the component along the axis, leaving only the part of the preferred
            // direction at right angles to it.
            OpticalVector perpendicular = preferredDirection - axis * axis.Dot(preferredDirection);
            double lengthSquared = perpendicular.LengthSquared();
            // A squared length of 1e-24 or less (length of 1e-12 or less) means the preferred
            // direction is parallel to the axis. This includes the case where the caller fell back
            // to the sun direction itself, so there is no side to prefer.
            if (IsFinite(in perpendicular) && lengthSquared > 1.0e-24)
            {
                return perpendicular / Math.Sqrt(lengthSquared);
            }

            // The axis is crossed with X unless it lies close to X (|x| of 0.9 or more), in which
            // case Y is used. This keeps the cross product away from zero.
            OpticalVector fallback = Math.Abs(axis.X) < 0.9
                ? axis.Cross(new OpticalVector(1.0, 0.0, 0.0))
                : axis.Cross(new OpticalVector(0.0, 1.0, 0.0));
            double fallbackLengthSquared = fallback.LengthSquared();
            if (!(fallbackLengthSquared > 0.0))
            {
                // Z is the last resort, reached only when the cross product has no positive
                // length, for example with a non-finite axis.
                return new OpticalVector(0.0, 0.0, 1.0);
            }

            return fallback / Math.Sqrt(fallbackLengthSquared);
        }

        private static bool IsFinite(in OpticalVector v)
        {
            return double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
        }

        /// <summary>
        /// Rotates an ego-frame offset to its aberrated direction while keeping its length. Zero,
        /// infinite or NaN offsets fail with a zero result.
        /// </summary>
        internal static bool TryAberrateEgoOffset(
            OpticalVector relativePosition,
            in PresentationVelocity observer,
            out OpticalVector aberratedOffset)
        {
            aberratedOffset = OpticalVector.Zero;
            double distance = Math.Sqrt(relativePosition.LengthSquared());
            if (!double.IsFinite(distance) || !(distance > 0.0) ||
                !RelativisticOptics.TryForward(relativePosition, in observer, out OpticalRay ray))
            {
                return false;
            }

            aberratedOffset = ray.Direction * distance;
            return true;
        }

        /// <summary>
        /// Hands the lighting buffer to the caller's disposal list without clearing
        /// s_lightingResources. Calls made after disposal still see the reference until
        /// ResetLightingProbeState runs.
        /// </summary>
        private static void CollectLightingResources(List<IDisposable> resources)
        {
            VesselLightingUbo? ubo = s_lightingResources;
            if (ubo != null)
            {
                resources.Add(ubo);
            }

            // The per-frame verdict is transient; the installation flag survives teardown.
            s_lightingPreparedFrame = -1;
            s_lightingPreparedOk = false;
        }

        /// <summary>
        /// Returns every lighting-probe field to its uninstalled state. It also resets the spectrum
        /// scale and sets the recorded sun Doppler factor back to 1, the at-rest value.
        /// </summary>
        internal static void ResetLightingProbeState()
        {
            s_nativeDescriptorSet = null;
            s_lightingDescriptorSet = null;
            s_lightingProbeInstalled = false;
            s_lightingFailed = false;
            s_lightingAnchorMissed = false;
            s_lightingResources = null;
            s_lightingPreparedFrame = -1;
            s_lightingPreparedOk = false;
            s_lightingPresented = 0L;
            s_lightingStatus = "vessel lighting probe not installed";
            SunSpectrumScale.Reset();
            s_lastSunDoppler = 1.0;
        }

        /// <summary>
        /// Installs the media patches once and returns true on later calls. The game members they
        /// target are checked first, and any mismatch throws before anything is patched. Failures
        /// are caught, recorded in s_mediaStatus and reported as false. The optional members map
        /// can supply the Program fields by keys of the form "Type::field".
        /// </summary>
        internal static bool TryInstallMediaProbe(Harmony harmony, IReadOnlyDictionary<string, MemberInfo>? members = null)
        {
            if (s_mediaInstalled)
            {
                return true;
            }

            // Sunbloom flags are cleared on each attempt, so a failed earlier attempt cannot leave
            // them set.
            s_mediaStatus = "";
            s_sunbloomRadianceBound = false;
            s_sunbloomTransformFailureLogged = false;
            try
            {
                // The signature check requires a double3 return and a single IPosition parameter.
                // The postfix and transpiler depend on exactly that shape.
                MethodInfo cameraPosition = typeof(Camera).GetMethod(
                        nameof(Camera.GetPositionEgo),
                        BindingFlags.Instance | BindingFlags.Public)!;
                if (cameraPosition == null || cameraPosition.ReturnType != typeof(double3) ||
                    cameraPosition.GetParameters() is not { Length: 1 } cameraParameters ||
                    cameraParameters[0].ParameterType != typeof(IPosition))
                {
                    throw new InvalidOperationException(
                        "media probe unsupported: KSA.Camera::GetPositionEgo(IPosition) signature changed");
                }

                // The patch methods are looked up by nameof, so a rename shows up here as a null
                // and the installation stops.
                MethodInfo postfix = typeof(RelativisticSpaceRenderer).GetMethod(
                        nameof(GetPositionEgoPostfix), BindingFlags.Static | BindingFlags.NonPublic)!;
                MethodInfo camTranspile = typeof(RelativisticSpaceRenderer).GetMethod(
                        nameof(TranspileRelativeCameraPositions), BindingFlags.Static | BindingFlags.NonPublic)!;
                MethodInfo dataPostfix = typeof(RelativisticSpaceRenderer).GetMethod(
                        nameof(UpdateShaderDataShadingRestPostfix), BindingFlags.Static | BindingFlags.NonPublic)!;
                if (postfix == null || camTranspile == null || dataPostfix == null)
                {
                    throw new InvalidOperationException(
                        "media probe unsupported: GetPositionEgoPostfix, TranspileRelativeCameraPositions or UpdateShaderDataShadingRestPostfix missing");
                }

                // UpdateShaderData is patched, and the two fields must have their expected types
                // before anything is touched.
                MethodInfo? runtimeUpdateShaderData = typeof(Program).GetMethod(
                        nameof(Program.UpdateShaderData), BindingFlags.Instance | BindingFlags.Public);
                s_lightingDataField = ResolveMediaField(members, "KSA.Program::_lightingData", "_lightingData");
                s_sunPositionEgoField = ResolveMediaField(members, "KSA.Program::_sunPositionEgo", "_sunPositionEgo");
                if (runtimeUpdateShaderData == null ||
                    s_lightingDataField?.FieldType != typeof(UboLightingData[]) ||
                    s_sunPositionEgoField?.FieldType != typeof(double3))
                {
                    throw new InvalidOperationException(
                        "media probe unsupported: Program::UpdateShaderData or the _lightingData/_sunPositionEgo shading fields changed");
                }

                // Each render entry point must resolve to exactly one overload;
                // RequiredMediaMethod throws otherwise, still before any patching.
                MethodInfo[] transformTargets =
                {
                    RequiredMediaMethod(typeof(OceanRenderer), "Render"),
                    RequiredMediaMethod(typeof(AtmosphereRenderer), "RenderWithCompute"),
                    RequiredMediaMethod(typeof(CloudRenderer), "UpdateShadowVolume"),
                    RequiredMediaMethod(typeof(CloudRenderer), "RenderWithCompute"),
                    RequiredMediaMethod(typeof(CloudRenderer), "RenderVolumetricTrailsOnly")
                };


                // Every successful patch is recorded, so a later throw can undo exactly those.
                var patched = new List<MethodBase>();
                try
                {
                    harmony.Patch(cameraPosition, null, new HarmonyMethod(postfix), null, null);
                    patched.Add(cameraPosition);
                    // The anchor-missed flag is cleared before the transpilers are applied and
                    // read after all of them. A set flag makes the whole installation roll back.
                    s_mediaAnchorMissed = false;
                    foreach (MethodInfo target in transformTargets)
                    {
                        harmony.Patch(target, null, null, new HarmonyMethod(camTranspile), null);
                        patched.Add(target);
                    }

                    harmony.Patch(runtimeUpdateShaderData, null, new HarmonyMethod(dataPostfix), null, null);
                    patched.Add(runtimeUpdateShaderData);

                    // The native sunbloom pass: its data is rewritten by a prefix
                    // and its descriptor set binds are rerouted by a transpiler.
                    Type? sunbloomType = typeof(Program).Assembly.GetType("KSA.SunbloomRenderer");
                    // The native DescriptorSet method and its DescriptorSetOrNative replacement
                    // are stored in static fields for the sunbloom descriptor rewrite to use.
                    s_sunbloomNativeSet =
                        typeof(GlobalShaderBindings).GetMethod(
                            nameof(GlobalShaderBindings.DescriptorSet),
                            BindingFlags.Static | BindingFlags.Public);
                    s_sunbloomApparentSet =
                        typeof(RelativisticSpaceRenderer).GetMethod(
                            nameof(DescriptorSetOrNative),
                            BindingFlags.Static | BindingFlags.NonPublic);
                    // The sunbloom pieces are optional: a missing type or method leaves them
                    // unbound without failing the installation.
                    if (sunbloomType != null && s_sunbloomNativeSet != null && s_sunbloomApparentSet != null)
                    {
                        // The overload is picked by its exact parameter list (SunFlareData,
                        // IViewport, int).
                        MethodInfo? updateShaderPass = sunbloomType.GetMethod(
                            "UpdateShaderPass",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null,
                            new[] { typeof(SunFlareData), typeof(IViewport), typeof(int) },
                            null);
                        MethodInfo? updateSunbloomData = typeof(RelativisticSpaceRenderer).GetMethod(
                                nameof(SunbloomUpdateShaderPassPrefix),
                                BindingFlags.Static | BindingFlags.NonPublic);
                        if (updateShaderPass != null && updateSunbloomData != null)
                        {
                            // s_sunbloomRadianceBound becomes true only once this prefix is
                            // actually applied.
                            harmony.Patch(updateShaderPass, new HarmonyMethod(updateSunbloomData), null, null, null);
                            patched.Add(updateShaderPass);
                            s_sunbloomRadianceBound = true;
                        }

                        MethodInfo? transpileDescriptorSet = typeof(RelativisticSpaceRenderer)
                            .GetMethod(nameof(TranspileSunbloomDescriptorSet),
                                BindingFlags.Static | BindingFlags.NonPublic);
                        if (transpileDescriptorSet != null)
                        {
                            // The transpiler runs over every method declared directly on the
                            // sunbloom type. Methods inherited from base types are left alone.
                            foreach (MethodInfo method in sunbloomType.GetMethods(
                                         BindingFlags.Instance | BindingFlags.Static |
                                         BindingFlags.Public | BindingFlags.NonPublic |
                                         BindingFlags.DeclaredOnly))
                            {
                                // Property and event accessors, abstract methods and open generic
                                // methods are skipped. Abstract methods have no body, and open
                                // generic methods cannot be patched as they are.
                                if (method.IsSpecialName || method.IsAbstract || method.ContainsGenericParameters)
                                {
                                    continue;
                                }

                                harmony.Patch(method, null, null, new HarmonyMethod(transpileDescriptorSet), null);
                                patched.Add(method);
                            }

                            // The rebind counts as bound only if the transpilers recorded at least
                            // one anchor.
                            s_sunbloomBound = s_sunbloomAnchors > 0;
                        }
                    }

                    if (s_mediaAnchorMissed)
                    {
                        throw new InvalidOperationException(
                            "media probe unsupported: a relative-camera-position method contains no camera.PositionEcl - body.GetPositionEcl() anchor");
                    }
                }
                catch
                {
                    // Rollback removes all patch types owned by the "KSARS.Visuals" id from each
                    // recorded method. Errors during the unpatch are swallowed so the original
                    // exception is what gets rethrown.
                    foreach (MethodBase method in patched)
                    {
                        try
                        {
                            harmony.Unpatch(method, HarmonyPatchType.All, "KSARS.Visuals");
                        }
                        catch
                        {
                        }
                    }

                    throw;
                }

                // Installation is marked complete only after every required patch is applied and
                // no anchor was missed.
                s_mediaInstalled = true;
                s_mediaFailed = false;
                s_mediaStatus = "media probe installed: apparent body positions bound at Camera::GetPositionEgo for " +
                    "main viewport (CelestialData bodies, planet lighting position, sun position, distant spheres, " +
                    "ocean, atmosphere, rings, orbit lines) plus planet-relative camera positions for " +
                    "ocean/atmosphere/cloud compute paths; per-argument relative velocity, co-moving bodies keep rest geometry; " +
                    "native shading keeps the rest-frame sun (SunPositionRadius, CSM); sunbloom rebind anchors=" +
                    s_sunbloomAnchors + ", relativistic disk/bloom data=" + s_sunbloomRadianceBound;
                Console.WriteLine("KSARS: " + s_mediaStatus);
                return true;
            }
            catch (Exception exception)
            {
                // Any failure leaves the radiance flag false, even if the prefix had been applied
                // before the rollback.
                s_sunbloomRadianceBound = false;
                s_mediaStatus = "media probe disabled: " + exception.GetType().Name + ": " + exception.Message +
                    "; native body positions retained";
                Console.WriteLine("KSARS: " + s_mediaStatus);
                return false;
            }
        }

        /// <summary>
        /// Prefix on the sunbloom shader-pass update; __0 and __1 are the original call's first two
        /// arguments, by position. It rewrites the flare's color, sun direction dot and
        /// screen-space radii to their relativistic values. Any early return or caught exception
        /// leaves the game's values as they are. Only the first exception is logged, so a failure
        /// does not print every frame.
        /// </summary>
        private static void SunbloomUpdateShaderPassPrefix(ref SunFlareData __0, IViewport __1)
        {
            try
            {
                Camera camera = __1.GetCamera();
                // It applies only while the media transform is active, and only for the viewport
                // the observer snapshot was taken for, with a world sun present.
                if (!IsMediaTransformActive(camera) || !TryCaptureEffectiveObserver(
                        out ObserverSnapshot? snapshot,
                        out PresentationVelocity observer) || snapshot == null ||
                    !ReferenceEquals(snapshot.MainViewport, __1) ||
                    Universe.WorldSun is not { } sun)
                {
                    return;
                }

                // The sun offset is taken from the main camera's ecliptic position, not from the
                // vehicle eye used for vessel lighting.
                double3 sunOffset = sun.GetPositionEcl() - snapshot.MainCamera.PositionEcl;
                double3 sunVelocity = sun.GetVelocityEcl();
                if (!IsFinite(sunOffset) || !IsFinite(sunVelocity))
                {
                    return;
                }

                // The flare color takes the Doppler factor along the Sun-observer line of sight.
                OpticalVector vehicleVelocity =
                    observer.Direction * observer.Speed;
                OpticalVector sunVelocityVector = new(
                    sunVelocity.X,
                    sunVelocity.Y,
                    sunVelocity.Z);
                // The Doppler factor and aberration use the observer's velocity relative to the
                // sun's own velocity, rather than the raw vehicle velocity.
                if (!TryRelativeObserver(
                        in vehicleVelocity,
                        in sunVelocityVector,
                        out PresentationVelocity between) ||
                    !RelativisticOptics.TryForward(
                        new OpticalVector(sunOffset.X, sunOffset.Y, sunOffset.Z),
                        in between,
                        out OpticalRay sunRay))
                {
                    return;
                }

                // If the spectrum scale declines, the color keeps its game value, but the
                // projection below can still update the geometry.
                if (SunSpectrumScale.Try(__0.SunColor.X, __0.SunColor.Y, __0.SunColor.Z,
                        sunRay.DopplerFactor, out double gainR, out double gainG, out double gainB))
                {
                    __0.SunColor = new float3(
                        __0.SunColor.X * (float)gainR,
                        __0.SunColor.Y * (float)gainG,
                        __0.SunColor.Z * (float)gainB);
                }

                // The atlas projection uses an envelope of four sun radii around the disk.
                double envelope = 4.0 * sun.MeanRadius;
                OpticalVector toSun = new(sunOffset.X, sunOffset.Y, sunOffset.Z);
                // Before the camera basis is built, the sun is projected into a source-tile atlas;
                // failure leaves all geometry at its game values.
                if (!AtlasProjection.TryCreate(toSun, envelope, SourceTileSize, SourceGuardPixels, out AtlasProjection sunDisc))
                {
                    return;
                }

                // Camera forward/right/up axes come from the inverse view; the
                // vertical field of view from the projection's M22 scale.
                float4 cameraForward = float4.Transform(
                    new float4(0, 0, -1, 0),
                    snapshot.CameraData.InverseView);
                float4 cameraRight = float4.Transform(
                    new float4(1, 0, 0, 0),
                    snapshot.CameraData.InverseView);
                float4 cameraUp = float4.Transform(
                    new float4(0, 1, 0, 0),
                    snapshot.CameraData.InverseView);
                // |M22| is read as the cotangent of half the vertical field of view, so the value
                // passed below is 2·atan(1/|M22|). For example, M22 = 1 gives pi/2 (90 degrees).
                float projectionScale = Math.Abs(snapshot.CameraData.Projection.M22);
                // The camera basis vectors come from the inverse view with w = 0, so translation
                // drops out. Forward is -Z, right is +X and up is +Y, each normalized before use.
                if (projectionScale <= 0.0f ||
                    !float.IsFinite(projectionScale) ||
                    !RelativisticOptics.TryNormalize(
                        new OpticalVector(cameraForward.X, cameraForward.Y, cameraForward.Z),
                        out OpticalVector forward) ||
                    !RelativisticOptics.TryNormalize(
                        new OpticalVector(cameraRight.X, cameraRight.Y, cameraRight.Z),
                        out OpticalVector right) ||
                    !RelativisticOptics.TryNormalize(
                        new OpticalVector(cameraUp.X, cameraUp.Y, cameraUp.Z),
                        out OpticalVector up) ||
                    !SolarGlareProjection.TryCreate(
                        in sunDisc,
                        sun.MeanRadius,
                        in between,
                        forward,
                        right,
                        up,
                        2.0 * Math.Atan(1.0 / projectionScale),
                        snapshot.MainViewport.Width,
                        snapshot.MainViewport.Height,
                        out SolarGlareProjection projected))
                {
                    return;
                }

                // Only these three fields are overwritten, and only after every step above has
                // succeeded.
                __0.SunDot = (float)projected.SunDot;
                __0.ScreenspaceSunRadius = (float)projected.SunRadiusPixels;
                __0.ScreenspaceGlowRadius = (float)projected.GlowRadiusPixels;
            }
            catch (Exception exception)
            {
                if (!s_sunbloomTransformFailureLogged)
                {
                    s_sunbloomTransformFailureLogged = true;
                    Console.WriteLine(
                        "KSARS: native Sunbloom relativistic transform skipped (" +
                        exception.GetType().Name + ": " + exception.Message +
                        "); game values retained");
                }
            }
        }

        /// <summary>
        /// Finds the one instance method of this name, public or not. When several share the name,
        /// only those whose first parameter is an IPosition or a type named with "Planet" are kept.
        /// The count must then be exactly one. If the filter removes every overload, the error
        /// reports 0 ambiguous overloads.
        /// </summary>
        private static MethodInfo RequiredMediaMethod(Type declaringType, string name)
        {
            MethodInfo[] matches = declaringType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(
                    method => method.Name == name)
                .ToArray();
            if (matches.Length == 0)
            {
                throw new InvalidOperationException(
                    "media probe unsupported: " + declaringType.FullName + "::" + name + " missing");
            }

            if (matches.Length > 1)
            {
                matches = matches.Where(
                    method => method.GetParameters() is { Length: > 0 } parameters &&
                              (typeof(IPosition).IsAssignableFrom(parameters[0].ParameterType) ||
                               parameters[0].ParameterType.Name.Contains("Planet"))).ToArray();
            }

            if (matches.Length != 1)
            {
                throw new InvalidOperationException(
                    "media probe unsupported: " + declaringType.FullName + "::" + name + " has " +
                    matches.Length + " ambiguous overloads");
            }

            return matches[0];
        }

        /// <summary>
        /// Prefers a FieldInfo supplied in the members map under the given key. Otherwise it
        /// reflects a non-public instance field of that name on Program, which may be null; the
        /// caller checks the type.
        /// </summary>
        private static FieldInfo? ResolveMediaField(
            IReadOnlyDictionary<string, MemberInfo>? members,
            string key,
            string name)
        {
            // An entry under the key that is not a FieldInfo is ignored, and the reflection
            // fallback is used instead.
            if (members != null && members.TryGetValue(key, out MemberInfo? member) && member is FieldInfo resolved)
            {
                return resolved;
            }

            return typeof(Program).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// The media transform runs only when the probe is installed and healthy and recording is
        /// on. The camera must be perspective, outside the editor, in a loaded system, and belong
        /// to the visible main viewport outside map mode. That camera must also be following a live
        /// vehicle.
        /// </summary>
        private static bool IsMediaTransformActive(Camera camera)
        {
            if (!s_mediaInstalled || s_mediaFailed || s_recordingDisabled || camera == null || camera.Orthographic)
            {
                return false;
            }

            if (Program.Editor != null || Universe.CurrentSystem == null)
            {
                return false;
            }

            // The visible main viewport only, outside map mode, following a vehicle.
            IViewport main = Program.MainViewport;
            if (main == null || !main.Visible || main.Mode == CameraMode.Map ||
                !ReferenceEquals(main.GetCamera(), camera))
            {
                return false;
            }

            // A camera following anything other than an undisposed Vehicle turns the transform
            // off.
            return (camera.Following as Vehicle) is { IsDisposed: false };
        }

        /// <summary>
        /// Returns the velocity of the observer the optics use. Normally this is the followed
        /// vehicle's ecliptic velocity. With the override enabled, the speed is beta·c along the
        /// vehicle's direction of travel. It fails for a missing or disposed vehicle and for
        /// non-finite values.
        /// </summary>
        private static bool TryEffectiveObserverVelocity(Camera camera, out OpticalVector velocity)
        {
            velocity = OpticalVector.Zero;
            if (!(camera.Following is Vehicle vehicle) || vehicle.IsDisposed)
            {
                return false;
            }

            // Without the override the vehicle's own velocity is used. With it,
            // the velocity direction (or the camera forward when nearly at rest)
            // is kept and the speed set to beta * c.
            if (!s_betaOverrideEnabled)
            {
                double3 actualVelocity = vehicle.GetVelocityEcl();
                if (!IsFinite(actualVelocity))
                {
                    return false;
                }

                velocity = new OpticalVector(actualVelocity.X, actualVelocity.Y, actualVelocity.Z);
                return true;
            }

            // Beta is clamped just below 1, so the override can never reach or pass light speed; a
            // negative override becomes 0.
            double beta = Math.Clamp(s_betaOverride, 0.0, 1.0 - 1.0e-15);
            double3 nativeVelocity = vehicle.GetVelocityEcl();
            double nativeSpeedSquared =
                nativeVelocity.X * nativeVelocity.X +
                nativeVelocity.Y * nativeVelocity.Y +
                nativeVelocity.Z * nativeVelocity.Z;
            // At a speed of 1e-3 or less (squared 1e-6), the direction of travel is unreliable, so
            // the camera's forward direction is used instead.
            double3 direction = nativeSpeedSquared > 1.0e-6 && IsFinite(nativeVelocity)
                ? nativeVelocity.Normalized()
                : camera.GetForwardEcl();
            if (!IsFinite(direction) || direction.LengthSquared() <= 0.0)
            {
                return false;
            }

            // For example, an override of 0.5 gives half light speed along the chosen direction.
            double speed = beta * PhysicsConstants.SpeedOfLight;
            velocity = new OpticalVector(direction.X * speed, direction.Y * speed, direction.Z * speed);
            return true;
        }
    }
}
