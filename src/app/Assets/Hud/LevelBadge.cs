/*
 * Draws a level badge whose number shows the paragon level when it is above zero and the level
 * otherwise, with experience bars filled from 0 to 1. Set applies values at once, while Animate
 * and AnimateBonusExp only record targets that Update approaches frame by frame. A bar fills to 1,
 * then wraps to 0 as the level or paragon steps up, firing onNewLevel or onNewParagonLevel and a
 * size pulse. It then fills to the target experience and calls onFinished. ExecuteInEditMode makes
 * Update run in the editor too.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class LevelBadge : MonoBehaviour
{
  [SerializeField]
  UILabel levelLabelBig;
  [SerializeField]
  UILabel levelLabelSmall;
  [SerializeField]
  UILabel levelTextLabel;

  [SerializeField]
  UISprite oldExpBar;
  [SerializeField]
  UISprite newExpBar;
  [SerializeField]
  UISprite bonusExpBar;

  [SerializeField]
  UISprite background;
  [SerializeField]
  UISprite middle;

  [SerializeField]
  GameObject paragonLargeStar;
  [SerializeField]
  GameObject paragonSmallStars;

  [SerializeField]
  Color regularColor;
  [SerializeField]
  Color paragonColor;

  public bool showLevelText = false;
  
  public Action<int> onNewLevel;
  public Action<int> onNewParagonLevel;
  public Action onFinished;

  bool isFilling;
  int fillLevel;
  int fillParagon;
  float fillExperience;
  float fillBonusExperience;
  bool fillOldExp;
  bool isFillingBonusExperience;
  bool pulsing;
  float pulseProgress;

  float _experience;
  float experience
  {
    get
    {
      return _experience;
    }
    set
    {
      _experience = value;
      // While an animated fill runs, the old bar keeps its starting amount, so the new bar shows
      // the gained part on top of it.
      if (!(isFilling && !fillOldExp))
        oldExpBar.fillAmount = value;

      // In bonus mode the bonus bar tracks the value and the new bar stays where it was; otherwise
      // the bonus bar is emptied.
      if (isFillingBonusExperience)
      {
        if (bonusExpBar != null)
          bonusExpBar.fillAmount = value;
      }
      else
      {
        newExpBar.fillAmount = value;
        if (bonusExpBar != null)
          bonusExpBar.fillAmount = 0;
      }
    }
  }

  float _bonusExperience;
  float bonusExperience
  {
    get
    {
      return _bonusExperience;
    }
    set
    {
      _bonusExperience = value;
      if (bonusExpBar != null)
        bonusExpBar.fillAmount = value;
    }
  }

  int _level;
  int level
  {
    get
    {
      return _level;
    }
    set
    {
      _level = value;
      SetLevelText();
    }
  }

  int _paragon;
  int paragon
  {
    get
    {
      return _paragon;
    }
    set
    {
      _paragon = value;
      SetLevelText();
    }
  }

  bool hasParagon
  {
    get
    {
      return paragon > 0;
    }
  }

  void SetLevelText()
  {
    // For example, level 50 with paragon 3 shows 3.
    int toShow = hasParagon ? paragon : level;
    levelLabelSmall.text = "" + toShow;
    levelLabelBig.text = "" + toShow;
  }

  public float scale
  {
    set
    {
      gameObject.transform.localScale = new Vector3(value, value, value);
    }
  }

  public void Set(long lvl, long paragon, double exp, int? layer = null)
  {
    Set(
      (int)lvl,
      (int)paragon,
      (float)exp,
      layer
    );
  }

  public void Set(int lvl, int paragon, float exp, int? layer = null)
  {
    level = lvl;
    this.paragon = paragon;
    experience = exp;

    // The stars are hidden here; Update turns the right one on again for paragon badges.
    middle.color = hasParagon ? paragonColor : regularColor;
    paragonLargeStar.SetActive(false);
    paragonSmallStars.SetActive(false);
    
    if (layer != null)
      GameObjectTools.SetLayer(gameObject, layer.Value);
  }

  public void Animate(long lvl, long paragon, double exp)
  {
    Animate(
      (int)lvl,
      (int)paragon,
      (float)exp
    );
  }

  public void Animate(int lvl, int paragon, float exp)
  {
    isFilling = true;

    fillLevel = lvl;
    fillParagon = paragon;
    // The target is clamped to 0..1 because experience is a bar fraction.
    fillExperience = Mathf.Clamp01(exp);

    fillOldExp = false;
    isFillingBonusExperience = false;
  }

  public void AnimateBonusExp(long lvl, long paragon, double bonusExp)
  {
    AnimateBonusExp(
      (int)lvl,
      (int)paragon,
      (float)bonusExp
    );
  }

  public void AnimateBonusExp(int lvl, int paragon, float bonusExp)
  {
    isFilling = true;

    fillLevel = lvl;
    fillParagon = paragon;
    fillExperience = bonusExp;

    isFillingBonusExperience = true;
  }

  void Update()
  {
    levelLabelBig.gameObject.SetActive(!showLevelText);
    levelLabelSmall.gameObject.SetActive(showLevelText);
    levelTextLabel.gameObject.SetActive(showLevelText);

    if (hasParagon)
    {
      if (middle.color != paragonColor)
      {
        middle.color = Color.Lerp(middle.color, paragonColor, 2.0f * Time.deltaTime);
      }

      paragonLargeStar.SetActive(!showLevelText);
      paragonSmallStars.SetActive(showLevelText);
      levelTextLabel.enabled = false;
    }

    if (isFilling)
    {
      float animSpeed;
      if (hasParagon)
      {
        // Speed, in bars per second, equals the remaining distance in level-plus-experience units,
        // clamped to 0.2..2. Going from level 3 at 0.5 to level 5 at 0.25 is a distance of 1.75,
        // so the fill starts at 1.75 and slows to 0.2 near the end. Paragon units are used once
        // paragon is above zero.
        animSpeed = Mathf.Clamp(Mathf.Abs(fillParagon + fillExperience - (paragon + experience)), 0.2f, 2);
      }
      else
      {
        animSpeed = Mathf.Clamp(Mathf.Abs(fillLevel + fillExperience - (level + experience)), 0.2f, 2);
      }

      // While below the target level or paragon, each full bar wraps to 0 and steps up by one;
      // level and paragon can both step in the same wrap.
      if (level < fillLevel || paragon < fillParagon)
      {
        if (experience < 1.0f)
        {
          experience += Time.deltaTime * animSpeed;
        }
        else
        {
          experience = 0.0f;
          if (level < fillLevel)
          {
            ++level;
            if (onNewLevel != null)
            {
              onNewLevel(level);
            }
          }
          if (paragon < fillParagon)
          {
            ++paragon;
            if (onNewParagonLevel != null)
            {
              onNewParagonLevel(paragon);
            }
          }

          fillOldExp = false;
          // The old bar is emptied so the previous level's fill does not show under the new level.
          oldExpBar.fillAmount = 0;

          PulseLevel();

          if (isFillingBonusExperience)
          {
            newExpBar.fillAmount = 0;
          }
        }
      }
      else if (experience < fillExperience)
      {
        experience += Time.deltaTime * animSpeed;
      }
      else
      {
        // Snapping to the target removes any overshoot from the last frame's step.
        experience = fillExperience;
        isFilling = false;

        if (onFinished != null)
        {
          onFinished();
        }
      }
    }

    if (pulsing)
    {
      // A pulse lasts a quarter second, and the scale |cos(pi*p)| goes from 1 down to 0 at p = 0.5
      // and back up to 1.
      pulseProgress += Time.deltaTime * 4.0f;
      if (pulseProgress >= 1.0f)
      {
        pulseProgress = 1.0f;
        pulsing = false;
      }
      Transform scalingTransform = levelLabelBig.transform;
      Vector3 scale = Vector3.one * Mathf.Abs(Mathf.Cos(pulseProgress * Mathf.PI));

      levelLabelSmall.transform.localScale = scale;
      scalingTransform.localScale = scale;
    }
  }

  void PulseLevel()
  {
    pulseProgress = 0.0f;
    pulsing = true;
  }

  public void SetDepth(int depth)
  {
    // For example, with the background at 5, SetDepth(20) adds 15 to each widget in AddDepth,
    // keeping their relative order.
    AddDepth(depth - background.depth);
  }

  public void AddDepth(int offset)
  {
    levelLabelSmall.depth += offset;
    levelTextLabel.depth += offset;
    levelLabelBig.depth += offset;
    background.depth += offset;
    oldExpBar.depth += offset;
    newExpBar.depth += offset;
    middle.depth += offset;
  }

  public static LevelBadge Instantiate()
  {
    GameObject template = GameResources.LoadPrefab("Menuparts/LevelBadge") as GameObject;
    // The template is activated so that the copy starts out active.
    template.SetActive(true);
    LevelBadge badge = GameObjectTools.Instantiate<LevelBadge>(template);
    return badge;
  }
}
