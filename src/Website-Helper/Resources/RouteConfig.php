<?php
class RouteConfig
{
    private static $settings = array();

    public static function set($key, $value)
    {
        self::$settings[$key] = $value;
    }

    public static function get($key)
    {
        return isset(self::$settings[$key]) ? self::$settings[$key] : null;
    }
}
