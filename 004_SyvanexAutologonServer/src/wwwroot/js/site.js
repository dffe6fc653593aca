// Console-wide behaviour shared by every page.
(function () {
    // Forms, buttons and links carrying data-confirm ask before they go ahead.
    document.addEventListener('submit', function (e) {
        var form = e.target;
        var msg = form.getAttribute && form.getAttribute('data-confirm');
        if (msg && !window.confirm(msg)) e.preventDefault();
    }, true);
    document.addEventListener('click', function (e) {
        var el = e.target.closest ? e.target.closest('a[data-confirm], button[data-confirm]') : null;
        if (el && !window.confirm(el.getAttribute('data-confirm'))) e.preventDefault();
    }, true);

    // The antiforgery request token the layout puts in <meta name="csrf-token">, or the one in any form.
    function csrfToken() {
        var meta = document.querySelector('meta[name="csrf-token"]');
        if (meta && meta.content) return meta.content;
        var input = document.querySelector('input[name="__RequestVerificationToken"]');
        return input ? input.value : '';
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
