/*
 * Stand-in for Monocle's Entity, Component and Tags: an entity holds components, a tag mask, a
 * depth (lower draws on top) and Active/Visible flags; its components join the scene's Tracker
 * while the entity is in a scene.
 */
namespace Monocle;

public class Entity
{
    public Scene Scene { get; private set; }
    public int Tag { get; set; }
    public int Depth { get; set; }
    public bool Visible { get; set; } = true;
    public bool Active { get; set; } = true;
    public List<Component> Components { get; } = new();

    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public void Add(Component component)
    {
        Components.Add(component);
        component.Added(this);
        Scene?.Tracker.Add(component);
    }

    public T Get<T>() where T : Component
    {
        foreach (var component in Components)
        {
            if (component is T found)
                return found;
        }
        return null;
    }

    public void RemoveSelf() => Scene?.Remove(this);

    public virtual void Added(Scene scene)
    {
        Scene = scene;
        foreach (var component in Components)
            scene.Tracker.Add(component);
    }

    public virtual void Awake(Scene scene)
    {
    }

    public virtual void Removed(Scene scene)
    {
        foreach (var component in Components)
            scene.Tracker.Remove(component);
        Scene = null;
    }

    public virtual void Update()
    {
        foreach (var component in Components.ToArray())
        {
            if (component.Active)
                component.Update();
        }
    }

    public virtual void Render()
    {
        foreach (var component in Components)
        {
            if (component.Visible)
                component.Render();
        }
    }
}

public class Component(bool active, bool visible)
{
    public Entity Entity { get; private set; }
    public bool Active { get; set; } = active;
    public bool Visible { get; set; } = visible;

    public virtual void Added(Entity entity) => Entity = entity;

    public virtual void Update()
    {
    }

    public virtual void Render()
    {
    }
}

/// <summary>The tag bits the mod sets on its entities.</summary>
public static class Tags
{
    public static readonly int HUD = 1 << 0;
    public static readonly int Global = 1 << 1;
    public static readonly int PauseUpdate = 1 << 2;
    public static readonly int FrozenUpdate = 1 << 3;
    public static readonly int TransitionUpdate = 1 << 4;
}
