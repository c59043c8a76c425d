# DigitalOcean load balancer: forwards TCP port {port} to the same port on its droplets and
# checks their health on it. DigitalOceanProvider fills the placeholders in braces.

terraform {
  required_providers {
    digitalocean = { source = "digitalocean/digitalocean" }
  }
}

provider "digitalocean" {}

resource "digitalocean_loadbalancer" "main" {
  name   = "{resource_name}"
  region = "{region}"

  forwarding_rule {
    entry_port      = {port}
    entry_protocol  = "tcp"
    target_port     = {port}
    target_protocol = "tcp"
  }

  healthcheck {
    port     = {port}
    protocol = "tcp"
  }
}

output "resource_id" {
  value = digitalocean_loadbalancer.main.id
}

output "public_ip" {
  value = digitalocean_loadbalancer.main.ip
}
