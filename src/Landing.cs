using UnityEngine;

namespace Leash;

// Гасит скорость брошенной приманки при первых касаниях; живёт не дольше 6 секунд.
internal sealed class Landing : MonoBehaviour
{
    Rigidbody body;
    int touches;

    void Awake()
    {
        this.body = this.GetComponent<Rigidbody>();
        this.until = Time.time + 6f;
    }

    float until;

    void OnCollisionEnter(Collision collision)
    {
        if (this.body == null) { Destroy(this); return; }
        // The first contact keeps 8% of speed so the bait stops near where the arc landed; later
        // contacts keep 30%.
        this.body.linearVelocity *= this.touches == 0 ? 0.08f : 0.3f;
        this.body.angularVelocity *= 0.2f;
        // After three contacts, or six seconds, the helper removes itself.
        if (++this.touches >= 3) Destroy(this);                                // дальше — пусть падает сама
    }

    void Update()
    {
        if (Time.time > this.until) Destroy(this);
    }
}
