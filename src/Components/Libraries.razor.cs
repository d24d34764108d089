/*
 * Shows a row of icon buttons and one panel each for the entity, panel, library and hotload lists.
 * LibraryTab holds the type name of the chosen view. A tab button sets it, and each panel compares
 * it with its own component's type name. All four components are rendered on every pass and only
 * switched between the active and hidden classes, so hidden views stay in the render tree and keep
 * their state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sandbox.Rcon;

namespace ConsoleShared.Components
{
    public class Libraries : ComponentBase
    {
        [Inject] JsInterop JsInterop { get; set; }
		[Parameter] public Session Session { get; set; }

        /// <summary>
        /// Must equal a component type's Name to match a tab; the default selects EntityList.
        /// </summary>
        public string LibraryTab = "EntityList";

        protected override void BuildRenderTree( RenderTreeBuilder __builder )
        {
            __builder.OpenElement( 0, "div" );
            __builder.AddAttribute( 1, "class", "tabs" );
            AddTab<EntityList>( __builder, "Entity List", Sandbox.Icon.Ghost );
            AddTab<PanelList>( __builder, "Panel List", Sandbox.Icon.VectorSquare );
            AddTab<LibraryTab>( __builder, "Library List", Sandbox.Icon.Book );
            AddTab<HotloadList>( __builder, "Hotload List", Sandbox.Icon.Retweet );
            __builder.CloseElement();

            AddPanel<EntityList>( __builder );
            AddPanel<PanelList>( __builder );
            AddPanel<LibraryTab>( __builder );
            AddPanel<HotloadList>( __builder );
        }

        void AddTab<T>( RenderTreeBuilder __builder, string title, Sandbox.Icon icon )
        {
            var type = typeof( T ).Name;

            __builder.OpenElement( 2, "button" );
            __builder.AddAttribute( 3, "title", title );
            __builder.AddAttribute( 4, "class", "icon " + (LibraryTab == type ? "active" : "") );
            // Mouse down stores the type name, and the re-render after the event updates both the
            // buttons and the panels.
            __builder.AddAttribute( 5, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>( this, e => LibraryTab = type ) );
            // The Icon value is cast to a char and rendered as a single glyph.
            __builder.AddContent( 6, ( char )icon );
            __builder.CloseElement();
        }

        void AddPanel<T>( RenderTreeBuilder __builder ) where T : IComponent
        {
            var active = LibraryTab == typeof( T ).Name ? "active" : "hidden";

            __builder.OpenElement( 7, "div" );
            __builder.AddAttribute( 8, "class", "panel " + active );
            __builder.OpenComponent<T>( 9 );
            __builder.AddAttribute( 10, "Session", Session );
            // Blazor matches parameter names without regard to case, so "active" sets each
            // component's Active parameter, while "Session" passes this component's Session down.
            __builder.AddAttribute( 11, "active", LibraryTab == typeof( T ).Name );
            __builder.CloseComponent();
            __builder.CloseElement();
        }

    }
}
