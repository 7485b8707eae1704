/*
 * Stand-in for Monocle's Scene, EntityList and Tracker. Adds and removals wait in the entity list
 * until UpdateLists, which BeforeUpdate runs. BeforeUpdate is detourable (MonoMod stand-in). The
 * scene draws its non-HUD entities in the gameplay pass, then its HUD entities through
 * Engine.ScreenMatrix; lower depth draws on top. While paused only PauseUpdate entities update.
 */
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.RuntimeDetour;

namespace Monocle;

public class Scene
{
    public EntityList Entities { get; }
    public Tracker Tracker { get; } = new();
    public bool Paused { get; set; }
    public event Action OnEndOfFrame;

    private static readonly MethodInfo BeforeUpdateMethod =
        typeof(Scene).GetMethod(nameof(BeforeUpdate), BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)!;

    public Scene()
    {
        Entities = new EntityList(this);
    }

    public virtual void Begin()
    {
    }

    public virtual void End()
    {
    }

    public void Add(Entity entity) => Entities.Add(entity);

    public void Remove(Entity entity) => Entities.Remove(entity);

    public void BeforeUpdate() =>
        Detours.Run(BeforeUpdateMethod, args => { ((Scene)args[0]).BeforeUpdateBody(); return null; }, this);

    private void BeforeUpdateBody() => Entities.UpdateLists();

    public virtual void Update()
    {
        foreach (Entity entity in Entities.ToArray())
        {
            // Monocle's base Scene updates no entity while Paused and leaves PauseUpdate entities
            // to Celeste's Level; this stub updates PauseUpdate-tagged entities here itself.
            if (entity.Active && entity.Scene == this && (!Paused || entity.TagCheck(Tags.PauseUpdate)))
                entity.Update();
        }
    }

    public virtual void AfterUpdate()
    {
    }

    internal void EndOfFrame()
    {
        var actions = OnEndOfFrame;
        OnEndOfFrame = null;
        actions?.Invoke();
    }

    public virtual void BeforeRender()
    {
    }

    public virtual void Render()
    {
        // Monocle's Scene.Render hands drawing to the scene's renderer list; this stub has no
        // renderers and draws the non-HUD entities itself, in one sprite batch through
        // Engine.ScreenMatrix.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        RenderEntities(hud: false);
        Draw.SpriteBatch.End();
    }

    /// <summary>The HUD pass: entities tagged HUD, drawn through the screen matrix.</summary>
    public virtual void AfterRender()
    {
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
            DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        RenderEntities(hud: true);
        Draw.SpriteBatch.End();
    }

    private void RenderEntities(bool hud)
    {
        foreach (Entity entity in Entities.OrderByDescending(e => e.Depth))
        {
            if (entity.Visible && entity.TagCheck(Tags.HUD) == hud)
                entity.Render();
        }
    }
}

public sealed class EntityList : IEnumerable<Entity>
{
    private readonly Scene _scene;
    private readonly List<Entity> _entities = new();
    private readonly List<Entity> _toAdd = new();
    private readonly List<Entity> _toRemove = new();

    internal EntityList(Scene scene) => _scene = scene;

    public int Count => _entities.Count;
    public Entity this[int index] => _entities[index];

    public void Add(Entity entity)
    {
        if (!_toAdd.Contains(entity) && !_entities.Contains(entity))
            _toAdd.Add(entity);
    }

    public void Remove(Entity entity)
    {
        if (!_toRemove.Contains(entity) && (_entities.Contains(entity) || _toAdd.Remove(entity)))
            _toRemove.Add(entity);
    }

    public void UpdateLists()
    {
        if (_toAdd.Count > 0)
        {
            var adding = _toAdd.ToArray();
            _toAdd.Clear();
            foreach (var entity in adding)
            {
                _entities.Add(entity);
                entity.Added(_scene);
            }
            foreach (var entity in adding)
                entity.Awake(_scene);
        }
        if (_toRemove.Count > 0)
        {
            var removing = _toRemove.ToArray();
            _toRemove.Clear();
            foreach (var entity in removing)
            {
                if (_entities.Remove(entity))
                    entity.Removed(_scene);
            }
        }
    }

    public Entity[] ToArray() => _entities.ToArray();
    public IEnumerator<Entity> GetEnumerator() => _entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Marks a component type whose instances the scene's Tracker lists.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TrackedAttribute(bool inherited = false) : Attribute
{
    public bool Inherited { get; } = inherited;
}

/// <summary>The scene's lists of the components of [Tracked] types, by type.</summary>
public sealed class Tracker
{
    public Dictionary<Type, List<Component>> Components { get; } = new();

    internal void Add(Component component)
    {
        foreach (var type in TrackedAs(component.GetType()))
        {
            if (!Components.TryGetValue(type, out var list))
                Components[type] = list = new List<Component>();
            if (!list.Contains(component))
                list.Add(component);
        }
    }

    internal void Remove(Component component)
    {
        foreach (var type in TrackedAs(component.GetType()))
        {
            if (Components.TryGetValue(type, out var list))
                list.Remove(component);
        }
    }

    /// <summary>The type itself when it is [Tracked], and each base type that is [Tracked(true)].</summary>
    private static IEnumerable<Type> TrackedAs(Type type)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var tracked = t.GetCustomAttribute<TrackedAttribute>(inherit: false);
            if (tracked != null && (t == type || tracked.Inherited))
                yield return t;
        }
    }
}
