/*
 * Creates short-lived puffs that have no parent. Spawn places each puff with a small random jitter
 * and gives it a drift velocity and a randomised lifetime. Update then moves and damps the puff,
 * advances it through TrailFrames by age or shrinks it when only one frame exists, fades it out,
 * and destroys it.
 */
using UnityEngine;

namespace ShulkerMod
{
    public class ShulkerParticle : MonoBehaviour
    {
        private Vector2 vel;
        private float life, maxLife;
        private SpriteRenderer sr;

        private static readonly Color ParticleTint = new Color(0.85f, 0.85f, 0.85f, 0.75f);

        public static void Spawn(Vector3 pos, string layer, float lifetime, float spread, int order = 49)
        {
            var go = new GameObject("ShulkerParticle");
            go.transform.position = pos + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.08f);

            var p = go.AddComponent<ShulkerParticle>();
            p.sr = go.AddComponent<SpriteRenderer>();
            p.sr.sprite = ShulkerArt.TrailFrames[0];
            ShulkerArt.MatchStyle(p.sr, ShulkerArt.WorldStyle);
            p.sr.color = ParticleTint;
            p.sr.sortingLayerName = layer;
            p.sr.sortingOrder = order;
            p.vel = UnityEngine.Random.insideUnitCircle * spread;
            // The lifetime varies by ±30%, so 0.5 becomes anywhere from 0.35 to 0.65 seconds.
            p.maxLife = p.life = lifetime * UnityEngine.Random.Range(0.7f, 1.3f);
        }

        private void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f) { Destroy(gameObject); return; }
            transform.position += (Vector3)(vel * Time.deltaTime);
            // Drift decays by a factor of 1 - 2·dt each frame, which is about 0.967 at 60 fps.
            vel *= 1f - 2f * Time.deltaTime;
            float t = life / maxLife;                 // 1 fresh -> 0 dead
            var frames = ShulkerArt.TrailFrames;
            if (frames.Length > 1)
                sr.sprite = frames[Mathf.Clamp((int)((1f - t) * frames.Length), 0, frames.Length - 1)];
            else
                transform.localScale = Vector3.one * t; // fallback puff: shrink to nothing
            var c = sr.color;
            // Alpha stays at the full tint until t falls below 2/3, then fades linearly. At t=0.5,
            // alpha is 0.75·0.75=0.5625.
            c.a = ParticleTint.a * Mathf.Clamp01(t * 1.5f);
            sr.color = c;
        }
    }
}
