namespace Zennovik.Component { }
