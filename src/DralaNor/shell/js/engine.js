window.engine = { ready: true };
