/*
 * Keeps one team-list portrait in step with an AI's state. Setup subscribes handlers to the AI's
 * death, respawn and spectate events, to its flag carrier's pickup and drop, and to its agent's
 * buff changes, then shows the AI's name. Each handler swaps the portrait sprite from
 * reactionSprites, indexed by a CFPortrait value, or changes colours or scale. Four flags remember
 * the poisoned, boosted, flag and knocked states so that later events can pick the right sprite.
 */
using AIGame.Core;
using AIGame.Core.Enums;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal class CharacterFrame : MonoBehaviour
{
    [SerializeField] RectTransform rectTranform;
    [SerializeField] Image background;
    [SerializeField] Image portrait;
    [SerializeField] TMP_Text txtName;

    [SerializeField] Sprite[] reactionSprites;

    Color originalColor;
    bool isPoisoned, isBoosted, hasFlag, isKnocked;
    
    BaseAI ai; Agent agent; FlagCarrier flagCarrier;

    public void Setup(BaseAI ai, FlagCarrier flagCarrier)
    {
        // Setup must run once, right after the frame is instantiated, and before any event can
        // reach the handlers. GetComponent needs the AI's object to carry an Agent.
        this.ai = ai; 
        this.agent = ai.GetComponent<Agent>();
        this.flagCarrier = flagCarrier;
        
        ai.Death += Die;
        ai.Respawned += Respawn;
        flagCarrier.Drop += DropFlag;
        flagCarrier.Pickup += PickupFlag;
        ai.StartSpectate += Select;
        ai.EndSpectate += DeSelect;

        agent.BuffApplied += Buffed;
        agent.BuffRemoved += BuffRemoved;

        txtName.text = ai.MyName;
    }

    private void Buffed(Buff buff)
    {
        // If the agent has a flag these other buffs don't change the portrait
        if (hasFlag) return;
        
        // Any buff whose name is not exactly "Poison" counts as a boost.
        if(buff.BuffName == "Poison")
        {
            portrait.sprite = reactionSprites[(int)CFPortrait.POISONED];
            isPoisoned = true;
        }
        else
        {
            portrait.sprite = reactionSprites[(int)CFPortrait.BOOSTED];
            isBoosted = true;
        }
    }
    
    private void BuffRemoved(Buff buff)
    {
        // When one buff ends, the portrait falls back to the other buff if it is still active. For
        // example, poison ending while boosted shows BOOSTED, and with neither active it shows
        // IDLE.
        if (hasFlag || isKnocked) return; //no change if these applied
        
        if (buff.BuffName == "Poison")
        {
            isPoisoned = false;
            if(isBoosted) 
                portrait.sprite = reactionSprites[(int)CFPortrait.BOOSTED];
            else portrait.sprite = reactionSprites[(int)CFPortrait.IDLE];
        }
        else
        {
            isBoosted = false;
            if(isPoisoned) 
                portrait.sprite = reactionSprites[(int)CFPortrait.POISONED];
            else portrait.sprite = reactionSprites[(int)CFPortrait.IDLE];
        }
    }

    private void Die()
    {
        // The background colour is saved on each death so that Respawn can restore it after the
        // grey tint.
        originalColor = background.color;
        background.color = Color.gray;
        portrait.color = Color.gray;
        portrait.sprite = reactionSprites[(int)CFPortrait.DOWNED];
        isKnocked = true;
    }

    private void Respawn()
    {
        isKnocked = false;
        background.color = originalColor;
        portrait.color = Color.white;
        portrait.sprite = reactionSprites[(int)CFPortrait.IDLE];
    }

    private void PickupFlag()
    {
        portrait.sprite = reactionSprites[(int)CFPortrait.FLAG];
        hasFlag = true;
    }

    private void DropFlag()
    {
        portrait.sprite = reactionSprites[(int)CFPortrait.IDLE];
        hasFlag = false;
    }
    
    private void Select()
    {
        rectTranform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
    }

    private void DeSelect()
    {
        rectTranform.localScale = new Vector3(1f, 1f, 1f);
    }
}
