// Stand-in for Vintage Story (the game can't be had here): shapes loaded from the mod's assets and animations whose frames advance with ticks.
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumEntityActivityStoppedHandling
{
    PlayTillEnd,
    Rewind,
    Stop,
    EaseOut
}

public enum EnumEntityAnimationEndHandling
{
    Repeat,
    Hold,
    Stop,
    EaseOut
}

public class ShapeElement
{
    public string Name;
    public double[] From = [0, 0, 0];
    public double[] To = [0, 0, 0];
    public ShapeElement[] Children;
}

public class Animation
{
    public string Name;
    public string Code;
    public int QuantityFrames;
    public EnumEntityActivityStoppedHandling OnActivityStopped = EnumEntityActivityStoppedHandling.Rewind;
    public EnumEntityAnimationEndHandling OnAnimationEnd = EnumEntityAnimationEndHandling.Repeat;
}

public class Shape
{
    public ShapeElement[] Elements = [];
    public Animation[] Animations = [];

    /// <summary>
    /// Reads the JSON straight from a file under AssetsRoot, whereas the game loads shapes through
    /// its asset manager.
    /// </summary>
    public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
    {
        string path = Path.Combine(api.AssetsRoot ?? "", shapePath.Domain, shapePath.Path);
        return File.Exists(path) ? JsonConvert.DeserializeObject<Shape>(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Does nothing in this stub; in the game it prepares the shape's elements for animation.
    /// </summary>
    public void InitForAnimations(ILogger logger, string shapeNameForLogging) { }
}

public class AnimationMetaData
{
    public string Code;
    public string Animation;
    public float AnimationSpeed = 1;
    public float EaseInSpeed = 1;
    public float EaseOutSpeed = 1;
}

public class RunningAnimation
{
    public Animation Animation;
    public AnimationMetaData meta;
    public float CurrentFrame;
    public bool Active;
    public bool Running => Active;
}

/// <summary>
/// A class in this stub, while in the game API IAnimator is an interface.
/// </summary>
public class IAnimator
{
    public readonly Dictionary<string, RunningAnimation> Animations = [];

    public RunningAnimation GetAnimationState(string code) => code == null ? null : Animations.GetValueOrDefault(code);
}

public class BlockEntityAnimationUtil
{
    const int TickMs = 20;
    readonly ICoreAPI _api;
    public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = [];
    public IAnimator animator;

    /// <summary>
    /// The block entity argument is ignored in this stub.
    /// </summary>
    public BlockEntityAnimationUtil(ICoreAPI api, BlockEntity be)
    {
        _api = api;
    }

    /// <summary>
    /// Returns null and builds no mesh, whereas the game tesselates the shape on the client.
    /// </summary>
    public MeshData InitializeAnimator(string cacheDictKey, Shape shape = null, ITexPositionSource texSource = null, Vec3f rotationDeg = null)
    {
        InitializeAnimatorServer(cacheDictKey, shape);
        return null;
    }

    public void InitializeAnimatorServer(string cacheDictKey, Shape shape = null)
    {
        animator = new IAnimator();
        foreach (var animation in shape?.Animations ?? [])
        {
            animator.Animations[animation.Code] = new RunningAnimation { Animation = animation };
        }
        _api.Event.RegisterGameTickListener(OnTick, TickMs);
    }

    public bool StartAnimation(AnimationMetaData meta)
    {
        activeAnimationsByAnimCode[meta.Code] = meta;
        var state = animator?.GetAnimationState(meta.Animation);
        if (state != null)
        {
            state.meta = meta;
            state.Active = true;
        }
        return true;
    }

    public void StopAnimation(string code) => activeAnimationsByAnimCode.Remove(code);

    void OnTick(float dt)
    {
        foreach (var state in animator.Animations.Values.Where(s => s.Active))
        {
            float frames = dt * 30 * (state.meta?.AnimationSpeed ?? 1);
            int last = state.Animation.QuantityFrames - 1;
            bool playing = activeAnimationsByAnimCode.ContainsKey(state.meta?.Code ?? "");
            var stopped = state.Animation.OnActivityStopped;
            if (playing || stopped == EnumEntityActivityStoppedHandling.PlayTillEnd)
            {
                state.CurrentFrame += frames;
                if (state.CurrentFrame >= last)
                {
                    if (playing && state.Animation.OnAnimationEnd == EnumEntityAnimationEndHandling.Hold)
                    {
                        state.CurrentFrame = last;
                    }
                    else if (playing && state.Animation.OnAnimationEnd == EnumEntityAnimationEndHandling.Repeat)
                    {
                        state.CurrentFrame %= state.Animation.QuantityFrames;
                    }
                    else
                    {
                        state.CurrentFrame = 0;
                        state.Active = false;
                        activeAnimationsByAnimCode.Remove(state.meta.Code);
                    }
                }
            }
            else if (stopped == EnumEntityActivityStoppedHandling.Rewind && state.CurrentFrame > 0)
            {
                state.CurrentFrame = Math.Max(0, state.CurrentFrame - frames);
                state.Active = state.CurrentFrame > 0;
            }
            else
            {
                state.CurrentFrame = 0;
                state.Active = false;
            }
        }
    }
}
