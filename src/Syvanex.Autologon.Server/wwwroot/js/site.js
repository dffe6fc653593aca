// Console-wide behaviour shared by every page.
(function () {
    // Forms carrying data-confirm ask before they go ahead.
    document.addEventListener('submit', function (e) {
        var form = e.target;
        var msg = form.getAttribute && form.getAttribute('data-confirm');
        if (msg && !window.confirm(msg)) e.preventDefault();
    }, true);

    // The antiforgery request token the layout puts in <meta name="csrf-token">.
    function csrfToken() {
        var meta = document.querySelector('meta[name="csrf-token"]');
        return meta ? meta.content : '';
    }

    // fetch() for the pages' script handlers: same-origin cookies plus the X-CSRF-TOKEN header
    // the server's antiforgery check reads.
    window.csrfFetch = function (url, options) {
        options = options || {};
        var headers = new Headers(options.headers || {});
        headers.set('X-CSRF-TOKEN', csrfToken());
        options.headers = headers;
        options.credentials = 'same-origin';
        return fetch(url, options);
    };
})();
