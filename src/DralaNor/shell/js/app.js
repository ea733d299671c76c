document.getElementById("app").dataset.engine = String(window.engine.ready);
