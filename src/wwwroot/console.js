// The page's script: the console input's key handling and its focus.
window.ConsoleTab = {
	// ConsoleTab handles these keys itself, so the browser's own action is stopped.
	Install: function ( input ) {
		input.addEventListener( "keydown", function ( e ) {
			if ( e.key === "ArrowUp" || e.key === "ArrowDown" || e.key === "`" )
				e.preventDefault();
		} );
	}
};

window.FocusConsoleInput = function () {
	var input = document.getElementsByName( "ConsoleInput" )[0];
	if ( input ) input.focus();
};
