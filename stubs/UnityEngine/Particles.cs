// Stand-in for Unity's particle system: particles are a plain list that SetParticles fills; nothing emits or moves them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public int maxParticles { get => system.maxParticles; set { system.maxParticles = Math.Max(0, value); system.Trim(); } }
            public Vector3 emitterVelocity { get => system.emitterVelocity; set => system.emitterVelocity = value; }
        }

        readonly List<Particle> particles = new List<Particle>();
        int maxParticles = 1000;
        Vector3 emitterVelocity;
        public MainModule main => new MainModule(this);
        public bool isPlaying { get; private set; }
        public int particleCount => particles.Count;
        /// <summary>
        /// Play only sets isPlaying in this stub, unlike Unity, which also starts emitting and
        /// simulating particles; here particles appear only through SetParticles.
        /// </summary>
        public void Play() => isPlaying = true;
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) this.particles.Add(particles[i]);
            Trim();
        }
        void Trim() { if (particles.Count > maxParticles) particles.RemoveRange(maxParticles, particles.Count - maxParticles); }
    }

    public class ParticleSystemRenderer : Renderer { }
}
