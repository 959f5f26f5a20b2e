/*
 * Switches a character's visible body between its "_Body" mesh and its hidden "_TurnedBody" mesh.
 * Select adds the component on first use, and only if a "_TurnedBody" child exists. Init then
 * caches both filters and renderers and saves the human mesh and materials before any swap. A
 * ready CharacterWalk receives the variant instead; otherwise the body's shared mesh and materials
 * are swapped and later restored from the saved originals.
 */
using UnityEngine;

namespace Waterline {
// Swaps a character between its human body and its masked, turned variant.
public sealed class MonsterFace : MonoBehaviour {
    MeshFilter body, variant;
    MeshRenderer bodyRenderer, variantRenderer;
    Mesh humanMesh;
    Material[] humanMaterials;
    CharacterWalk walk;
    /// <summary>
    /// True only when the turned body has both a MeshFilter and a MeshRenderer; without them Select
    /// returns false and changes nothing.
    /// </summary>
    bool found;

    void Init() {
        Transform humanBody = Mutation.Find(transform, "_Body");
        Transform monsterBody = Mutation.Find(transform, "_TurnedBody");
        if (!humanBody || !monsterBody) return;
        monsterBody.gameObject.SetActive(false);
        variant = monsterBody.GetComponent<MeshFilter>();
        variantRenderer = monsterBody.GetComponent<MeshRenderer>();
        body = humanBody.GetComponent<MeshFilter>();
        bodyRenderer = humanBody.GetComponent<MeshRenderer>();
        walk = GetComponent<CharacterWalk>();
        if (body && bodyRenderer) {
            humanMesh = body.sharedMesh;
            humanMaterials = bodyRenderer.sharedMaterials;
        }
        found = variant && variantRenderer;
    }

    // Returns whether the monster is what is standing here. A model with no mask
    // pair is simply left alone.
    public static bool Select(GameObject character, bool turned) {
        MonsterFace mf = character.GetComponent<MonsterFace>();
        if (!mf) {
            if (!Mutation.Find(character.transform, "_TurnedBody")) return false;
            mf = character.AddComponent<MonsterFace>();
            mf.Init();
        }
        if (!mf.found) return false;
        if (mf.walk && mf.walk.Ready) {
            // A ready walker gets a null mesh when not turned, but the turned body's materials in
            // both cases.
            mf.walk.SetFaceVariant(turned ? mf.variant.sharedMesh : null,
                                   mf.variantRenderer.sharedMaterials);
            return turned;
        }
        if (mf.body && mf.bodyRenderer) {
            mf.body.sharedMesh = turned ? mf.variant.sharedMesh : mf.humanMesh;
            mf.bodyRenderer.sharedMaterials = turned ? mf.variantRenderer.sharedMaterials : mf.humanMaterials;
        }
        return turned;
    }
}
}
